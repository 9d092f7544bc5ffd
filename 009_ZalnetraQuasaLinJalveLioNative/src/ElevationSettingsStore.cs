/*
 * Works out where per-document elevation tag settings live, reads and writes them as JSON, and
 * lists the tag types available for each tag kind. The folder comes from StateDirectory, and
 * SettingsPath adds a file name made from a hash of the document's identity. Read and Save both go
 * through that path. Symbols walks the fixed Kinds list, collects the matching tag types for each
 * kind, and gives each one a heuristic Score from Preference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative
{
    namespace ElevationTags
    {
        internal static class ElevationSettingsStore
        {
            /// <summary>
            /// The order here sets the order in which Symbols builds its result, and each entry
            /// must have a key in the categories map there.
            /// </summary>
            internal static readonly string[] Kinds = new string[] { "wall", "skirting", "ceiling", "lighting", "room", "door", "window" };
            internal static string StateDirectory()
            {
                string root = "D:\\02 CODEX\\01 PROJECTS\\02 ZENTANOR";
                // If the fixed root folder is missing, settings fall back to a per-user local
                // application data folder.
                if (!Directory.Exists(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANOR");
                string directory = Path.Combine(root, "work", "tool-settings", "ElevationTags");
                // CreateDirectory does nothing when the folder already exists, so every caller
                // gets a folder that is ready to write to.
                Directory.CreateDirectory(directory);
                return directory;
            }

            internal static string SettingsPath(Document document)
            {
                string identity;
                // Reading project information can throw, and then only the title is hashed. A
                // document without a usable project id therefore gets a different file than it
                // would with one.
                try { identity = document.ProjectInformation.UniqueId + "|" + document.Title; }
                catch (Exception) { identity = document.Title; }
                using (SHA256 sha = SHA256.Create())
                {
                    // Sixteen lowercase hex characters are the first 8 bytes of the SHA-256
                    // digest. A rename changes the title and so points to a new, empty settings
                    // file.
                    string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "").ToLowerInvariant().Substring(0, 16);
                    return Path.Combine(StateDirectory(), "settings_" + hash + ".json");
                }
            }
            internal static JObject Read(Document document)
            {
                try
                {
                    string path = SettingsPath(document);
                    // A missing file and an unreadable or malformed file both give an empty
                    // object, so callers never get null.
                    return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
                }
                catch (Exception) { return new JObject(); }
            }
            internal static void Save(Document document, JObject settings) { Save(SettingsPath(document), settings); }
            /// <summary>
            /// Overwrites the whole file as indented UTF-8 with no byte order mark.
            /// </summary>
            internal static void Save(string path, JObject settings) { File.WriteAllText(path, settings.ToString(Formatting.Indented), new UTF8Encoding(false)); }

            private static int Preference(string kind, FamilySymbol symbol)
            {
                string family = ElevationTagApi.FamilyLabel(symbol).ToLowerInvariant();
                string type = ElevationTagApi.NameOf(symbol).ToLowerInvariant();
                // Matches are case-insensitive because both names are lowercased first. For
                // example, kind "wall" with family "Tag_Wall_Interior_LAD" and type "Right" scores
                // 10 + 20 + 30 + 60 = 120. Door and window kinds can only earn the 10-point bonus.
                int score = family.Contains("lad") ? 10 : 0;
                if (kind == "wall" || kind == "skirting")
                {
                    if (family.Contains("wall")) score += 20;
                    if (family.Contains("interio")) score += 30;
                    if (type == "right") score += 60;
                }
                else if (kind == "lighting")
                {
                    if (family.Contains("tag_lighting_lad")) score += 40;
                    if (type == "boxed") score += 40;
                }
                else if (kind == "ceiling")
                {
                    if (family.Contains("ceiling")) score += 40;
                    if (family.Contains("2 labels")) score += 40;
                    if (family.Contains("h5mm")) score += 20;
                }
                else if (kind == "room")
                {
                    if (family.Contains("tag_room_typical_lad")) score += 100;
                    if (type == "room name number and area") score += 100;
                }
                return score;
            }

            internal static Dictionary<string, List<ElevationSymbolOption>> Symbols(Document document)
            {
                Dictionary<string, BuiltInCategory> categories = new Dictionary<string, BuiltInCategory>
                {
                    { "wall", BuiltInCategory.OST_WallTags }, { "skirting", BuiltInCategory.OST_WallTags }, { "ceiling", BuiltInCategory.OST_CeilingTags },
                    { "lighting", BuiltInCategory.OST_LightingFixtureTags }, { "room", BuiltInCategory.OST_RoomTags }, { "door", BuiltInCategory.OST_DoorTags }, { "window", BuiltInCategory.OST_WindowTags }
                };
                Dictionary<string, List<ElevationSymbolOption>> result = new Dictionary<string, List<ElevationSymbolOption>>();
                foreach (string kind in Kinds)
                {
                    List<ElevationSymbolOption> choices = new List<ElevationSymbolOption>();
                    // Wall and skirting share the wall tag category and the same scoring branch,
                    // so their lists hold the same types with the same scores.
                    foreach (Element element in new FilteredElementCollector(document).OfCategory(categories[kind]).WhereElementIsElementType())
                    {
                        FamilySymbol symbol = element as FamilySymbol;
                        if (symbol == null)
                            continue;
                        choices.Add(new ElevationSymbolOption
                        {
                            Id = symbol.Id,
                            Uid = symbol.UniqueId,
                            Label = ElevationTagApi.FamilyLabel(symbol),
                            Score = Preference(kind, symbol)
                        });
                    }
                    // Sorts by label alone, ignoring case. The Score stays on each option for
                    // whatever uses it later.
                    choices.Sort(delegate(ElevationSymbolOption a, ElevationSymbolOption b) { return StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label); });
                    result[kind] = choices;
                }
                return result;
            }
        }
    }
}
