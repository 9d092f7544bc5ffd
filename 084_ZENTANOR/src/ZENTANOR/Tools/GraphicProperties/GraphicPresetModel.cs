using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// The project's named presets, stored as one JSON string (see GraphicPresetLibraryCodec).
    /// </summary>
    [DataContract]
    internal sealed class GraphicPresetLibrary
    {
        [DataMember(Order = 0)] public int SchemaVersion { get; set; }
        [DataMember(Order = 1)] public List<GraphicPreset> Presets { get; set; }
    }

    /// <summary>
    /// One named capture of a source element's graphic state in a view.
    /// </summary>
    [DataContract]
    internal sealed class GraphicPreset
    {
        [DataMember(Order = 0)] public string Name { get; set; }
        [DataMember(Order = 1)] public string SourceCategory { get; set; }
        /// <summary>Round-trip ("o") UTC time of the save.</summary>
        [DataMember(Order = 2)] public string SavedUtc { get; set; }
        [DataMember(Order = 3)] public GraphicOverrideSnapshot Snapshot { get; set; }

        /// <summary>The picker lists presets by name.</summary>
        public override string ToString() { return Name ?? string.Empty; }
    }

    /// <summary>
    /// Every per-element override a view holds, plus visibility; each value says whether it is
    /// the element's original (not overridden) state.
    /// </summary>
    [DataContract]
    internal sealed class GraphicOverrideSnapshot
    {
        [DataMember(Order = 0)] public GraphicBoolValue Visible { get; set; }
        [DataMember(Order = 1)] public GraphicBoolValue Halftone { get; set; }
        [DataMember(Order = 2)] public GraphicIdValue ProjectionLinePattern { get; set; }
        [DataMember(Order = 3)] public GraphicColorValue ProjectionLineColor { get; set; }
        [DataMember(Order = 4)] public GraphicIntValue ProjectionLineWeight { get; set; }
        [DataMember(Order = 5)] public GraphicBoolValue SurfaceForegroundVisible { get; set; }
        [DataMember(Order = 6)] public GraphicIdValue SurfaceForegroundPattern { get; set; }
        [DataMember(Order = 7)] public GraphicColorValue SurfaceForegroundColor { get; set; }
        [DataMember(Order = 8)] public GraphicBoolValue SurfaceBackgroundVisible { get; set; }
        [DataMember(Order = 9)] public GraphicIdValue SurfaceBackgroundPattern { get; set; }
        [DataMember(Order = 10)] public GraphicColorValue SurfaceBackgroundColor { get; set; }
        [DataMember(Order = 11)] public GraphicIntValue SurfaceTransparency { get; set; }
        [DataMember(Order = 12)] public GraphicIdValue CutLinePattern { get; set; }
        [DataMember(Order = 13)] public GraphicColorValue CutLineColor { get; set; }
        [DataMember(Order = 14)] public GraphicIntValue CutLineWeight { get; set; }
        [DataMember(Order = 15)] public GraphicBoolValue CutForegroundVisible { get; set; }
        [DataMember(Order = 16)] public GraphicIdValue CutForegroundPattern { get; set; }
        [DataMember(Order = 17)] public GraphicColorValue CutForegroundColor { get; set; }
        [DataMember(Order = 18)] public GraphicBoolValue CutBackgroundVisible { get; set; }
        [DataMember(Order = 19)] public GraphicIdValue CutBackgroundPattern { get; set; }
        [DataMember(Order = 20)] public GraphicColorValue CutBackgroundColor { get; set; }
    }

    [DataContract]
    internal sealed class GraphicBoolValue
    {
        [DataMember(Order = 0)] public bool Value { get; set; }
        [DataMember(Order = 1)] public bool IsOriginal { get; set; }
    }

    [DataContract]
    internal sealed class GraphicIntValue
    {
        [DataMember(Order = 0)] public int Value { get; set; }
        [DataMember(Order = 1)] public bool IsOriginal { get; set; }
    }

    /// <summary>
    /// An element id (a fill or line pattern) with the name it had when captured; -1 when original.
    /// </summary>
    [DataContract]
    internal sealed class GraphicIdValue
    {
        [DataMember(Order = 0)] public long Value { get; set; }
        [DataMember(Order = 1)] public string Name { get; set; }
        [DataMember(Order = 2)] public bool IsOriginal { get; set; }
    }

    [DataContract]
    internal sealed class GraphicColorValue
    {
        [DataMember(Order = 0)] public byte Red { get; set; }
        [DataMember(Order = 1)] public byte Green { get; set; }
        [DataMember(Order = 2)] public byte Blue { get; set; }
        [DataMember(Order = 3)] public bool IsOriginal { get; set; }
    }
}
