using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// Writes and reads the preset library as JSON and merges a saved preset into it.
    /// </summary>
    internal static class GraphicPresetLibraryCodec
    {
        private const int SchemaVersion = 1;
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(GraphicPresetLibrary));

        public static GraphicPresetLibrary CreateEmpty()
        {
            return new GraphicPresetLibrary { SchemaVersion = SchemaVersion, Presets = new List<GraphicPreset>() };
        }

        /// <summary>
        /// A preset replaces the stored one of the same name (compared as the name dialog does,
        /// ignoring case); a new name is added.
        /// </summary>
        public static void Merge(GraphicPresetLibrary library, GraphicPreset preset)
        {
            if (library == null) throw new ArgumentNullException("library");
            if (preset == null) throw new ArgumentNullException("preset");
            if (library.Presets == null) library.Presets = new List<GraphicPreset>();
            int index = library.Presets.FindIndex(item => item != null && string.Equals((item.Name ?? string.Empty).Trim(), preset.Name, StringComparison.CurrentCultureIgnoreCase));
            if (index < 0)
            {
                library.Presets.Add(preset);
                return;
            }
            library.Presets[index] = preset;
            library.Presets.RemoveAll(item => item != null && !ReferenceEquals(item, preset) && string.Equals((item.Name ?? string.Empty).Trim(), preset.Name, StringComparison.CurrentCultureIgnoreCase));
        }

        public static string Serialize(GraphicPresetLibrary library)
        {
            if (library == null) throw new ArgumentNullException("library");
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, library);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads a stored library; a payload that is not a library of this schema throws, so the
        /// caller never overwrites what it cannot read.
        /// </summary>
        public static GraphicPresetLibrary DeserializeExisting(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) throw new InvalidDataException("The stored Graphic Properties library is empty.");
            GraphicPresetLibrary library;
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(payload)))
            {
                try { library = (GraphicPresetLibrary)Serializer.ReadObject(stream); }
                catch (Exception error) { throw new InvalidDataException("The stored Graphic Properties library is not valid JSON.", error); }
            }
            if (library == null || library.SchemaVersion != SchemaVersion)
                throw new InvalidDataException("The stored Graphic Properties library has an unsupported schema.");
            if (library.Presets == null) library.Presets = new List<GraphicPreset>();
            return library;
        }
    }
}
