/*
 * Keeps per-document JSON settings for elevation tags, lists the tag types available for each tag
 * kind, and straightens the tags the user has selected in a view. The settings file name comes
 * from a SHA-256 hash of the project's identity, so each document gets its own file in one shared
 * folder. Symbols looks up tag types for every entry in Kinds, ranks each with Preference and
 * sorts them by label. Selected runs one transaction with a subtransaction per tag, so a failing
 * tag is undone and noted while the others keep their changes. The outer transaction commits only
 * if at least one tag was updated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal static class ElevationSettingsStore
    {
        /// <summary>
        /// Uses a fixed root folder when it exists, otherwise a folder under LocalApplicationData.
        /// CreateDirectory runs on every call and does nothing if the folder is already there, so
        /// callers always get an existing path.
        /// </summary>
        internal static string StateDirectory()
        {
            string root = @"D:\02 CODEX\01 PROJECTS\02 ZENTANOR";
            if (!Directory.Exists(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANOR");
            string path = Path.Combine(root, "work", "tool-settings", "ElevationTags");
            Directory.CreateDirectory(path);
            return path;
        }
        internal static string SettingsPath(Document document)
        {
            // The key joins the project information UniqueId with the title, so two projects with
            // the same title get different files. If reading ProjectInformation throws, the title
            // alone is used, and same-titled documents then share one file.
            string key;
            try
            {
                key = document.ProjectInformation.UniqueId + "|" + document.Title;
            }
            catch
            {
                key = document.Title;
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // BitConverter yields pairs such as "AB-CD-…"; removing the dashes, lowercasing
                // and keeping 16 hex characters leaves the first 8 bytes of the hash as the file
                // id.
                string id = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Substring(0, 16);
                return Path.Combine(StateDirectory(), "settings_" + id + ".json");
            }
        }
        /// <summary>
        /// A missing file, a read error and invalid JSON all give an empty JObject, so callers
        /// cannot tell a corrupt file from an absent one, and a later Save replaces it.
        /// </summary>
        internal static JObject Read(Document document)
        {
            try
            {
                string path = SettingsPath(document);
                return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            }
            catch
            {
                return new JObject();
            }
        }
        internal static void Save(Document document, JObject settings)
        {
            Save(SettingsPath(document), settings);
        }
        internal static void Save(string path, JObject settings)
        {
            // UTF8Encoding(false) writes no byte-order mark. Unlike Read, any I/O error here goes
            // to the caller.
            File.WriteAllText(path, settings.ToString(Formatting.Indented), new UTF8Encoding(false));
        }
        /// <summary>
        /// The order here is the order in which Symbols builds its lists, and every entry needs a
        /// key in Symbols' category map or map[kind] throws KeyNotFoundException.
        /// </summary>
        internal static readonly string[] Kinds = new string[] { "wall", "skirting", "ceiling", "lighting", "room", "door", "window" };
        /// <summary>
        /// Family and type names are lowercased, so the Contains checks ignore case, while type
        /// names must match exactly. Example for kind "wall": a family containing "lad", "wall" and
        /// "interio" with type "right" scores 10+20+30+60 = 120. Door and window only ever receive
        /// the base 10.
        /// </summary>
        private static int Preference(string kind, FamilySymbol symbol)
        {
            string family = ElevationTagApi.FamilyLabel(symbol).ToLowerInvariant();
            string type = ElevationTagApi.NameOf(symbol).ToLowerInvariant();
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
        /// <summary>
        /// Wall and skirting both read OST_WallTags, so the same types appear in both lists with
        /// scores computed for each kind. Element types that are not FamilySymbol are skipped.
        /// </summary>
        internal static Dictionary<string, List<ElevationSymbolOption>> Symbols(Document document)
        {
            Dictionary<string, BuiltInCategory> map = new Dictionary<string, BuiltInCategory>
            {
                { "wall", BuiltInCategory.OST_WallTags }, { "skirting", BuiltInCategory.OST_WallTags },
                { "ceiling", BuiltInCategory.OST_CeilingTags }, { "lighting", BuiltInCategory.OST_LightingFixtureTags },
                { "room", BuiltInCategory.OST_RoomTags }, { "door", BuiltInCategory.OST_DoorTags },
                { "window", BuiltInCategory.OST_WindowTags }
            };
            Dictionary<string, List<ElevationSymbolOption>> result = new Dictionary<string, List<ElevationSymbolOption>>();
            foreach (string kind in Kinds)
            {
                List<ElevationSymbolOption> options = new List<ElevationSymbolOption>();
                foreach (Element element in new FilteredElementCollector(document).OfCategory(map[kind]).WhereElementIsElementType())
                {
                    FamilySymbol symbol = element as FamilySymbol;
                    if (symbol == null) continue;
                    options.Add(new ElevationSymbolOption
                    {
                        Id = symbol.Id, Uid = symbol.UniqueId,
                        Label = ElevationTagApi.FamilyLabel(symbol), Score = Preference(kind, symbol)
                    });
                }
                // Lists are ordered by label, ignoring case, not by score; Score travels with each
                // option. List.Sort is not stable, so options with equal labels may end up in any
                // order.
                options.Sort(delegate(ElevationSymbolOption a, ElevationSymbolOption b)
                {
                    return StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label);
                });
                result[kind] = options;
            }
            return result;
        }
    }
    /// <summary>
    /// Updated counts tags whose subtransaction committed; Notes records each skipped or failed tag
    /// with its reason.
    /// </summary>
    internal sealed class ElevationStraightenResult
    {
        internal int Updated;
        internal readonly List<ElevationNote> Notes = new List<ElevationNote>();
    }
    internal static class ElevationStraighten
    {
        internal static ElevationStraightenResult Selected(Document document, UIDocument ui, View view, Func<bool> cancelled)
        {
            ElevationStraightenResult result = new ElevationStraightenResult();
            List<ElementId> ids = new List<ElementId>(ui.Selection.GetElementIds());
            // An empty selection returns a single note with Id 0 and never opens a transaction.
            if (ids.Count == 0)
            {
                result.Notes.Add(new ElevationNote { Id = 0, Reason = "Select tags in Revit, then click Straighten selected." });
                return result;
            }
            ElevationProjection projection = new ElevationProjection(view);
            using (Transaction transaction = new Transaction(document, "ZENTANOR Straighten Selected Elevation Tags"))
            {
                if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start tag correction.");
                try
                {
                    foreach (ElementId tagId in ids)
                    {
                        // Cancellation is checked before each tag. The exception reaches the outer
                        // catch, which rolls back the whole transaction, including tags already
                        // committed in subtransactions.
                        if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        IndependentTag tag = document.GetElement(tagId) as IndependentTag;
                        // Only IndependentTag elements owned by the given view are processed;
                        // anything else is noted and left unchanged.
                        if (tag == null || !tag.OwnerViewId.Equals(view.Id))
                        {
                            result.Notes.Add(new ElevationNote { Id = ElevationRevit.Id(tagId), Reason = "Not a supported tag in this view; unchanged." });
                            continue;
                        }
                        List<long> referenced = ElevationTagApi.TaggedIds(tag);
                        // A target is looked up only when the tag names exactly one element;
                        // otherwise null goes to Kind.
                        Element target = referenced.Count == 1 ? document.GetElement(ElevationRevit.ElementId(referenced[0])) : null;
                        string kind = ElevationTagApi.Kind(target);
                        if (kind == null || ElevationTagApi.References(tag).Count != 1)
                        {
                            result.Notes.Add(new ElevationNote { Id = ElevationRevit.Id(tagId), Reason = "Unsupported or multi-reference tag; unchanged." });
                            continue;
                        }
                        // Each tag gets its own subtransaction so a failure undoes only that tag's
                        // edits.
                        using (SubTransaction sub = new SubTransaction(document))
                        {
                        sub.Start();
                        try
                        {
                            // Thrown inside the try, so a pinned tag becomes a note carrying this
                            // message instead of stopping the loop.
                            if (tag.Pinned) throw new InvalidOperationException("Tag is pinned; unpin it manually to adjust it.");
                            if (tag.HasLeader)
                            {
                                Point3 head = projection.Project(tag.TagHeadPosition);
                                tag.LeaderEndCondition = LeaderEndCondition.Free;
                                // Regenerating after setting the Free end condition makes the
                                // following reads of references and leader end see the updated
                                // tag.
                                document.Regenerate();
                                Reference reference = ElevationTagApi.References(tag)[0];
                                XYZ end = ElevationTagApi.LeaderEnd(tag, reference);
                                Point3 attached = projection.Project(end);
                                double elbowY = head.Y;
                                // The elbow stays at the head's height unless that is not above
                                // the attachment point; then it is placed above it. At view scale
                                // 100 the offset is 6 × 100 × 0.0032808… ≈ 1.97.
                                if (elbowY <= attached.Y) elbowY = attached.Y + 6.0 * view.Scale * 0.0032808398950131233;
                                ElevationTagApi.SetVerticalLeader(document, tag, projection, end, elbowY, null);
                            }
                            else
                            {
                                ElevationTagApi.EnsureHorizontal(tag, document);
                            }
                            // A failed commit is thrown into the catch below and recorded as a
                            // note instead of being counted.
                            if (sub.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Tag changes could not be committed.");
                            result.Updated++;
                        }
                        catch (Exception exception)
                        {
                            // Rollback is called only while the subtransaction is still open,
                            // since a committed or finished one cannot be rolled back.
                            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                            result.Notes.Add(new ElevationNote { Id = ElevationRevit.Id(tagId), Reason = exception.Message });
                        }
                        }
                    }
                    // With no updated tags the transaction is rolled back, leaving the document as
                    // it was.
                    if (result.Updated > 0)
                    {
                        if (transaction.Commit() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Revit did not commit the selected-tag changes.");
                    }
                    else transaction.RollBack();
                }
                catch { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); throw; }
            }
            return result;
        }
    }
    /// <summary>
    /// Holds a tag's measured size, offsets and text; nothing in this class computes or checks
    /// them.
    /// </summary>
    internal sealed class ElevationMeasuredTag
    {
        internal double Width, Height, OffsetX, OffsetY;
        internal string Text;
    }
    internal sealed class ElevationLeaderAlignment
    {
        internal Point3 Head;
        internal Point3 End;
        internal Point3 LabelCenter;
        /// <summary>
        /// Nullable, so an alignment without an elbow is distinct from an elbow at the origin.
        /// </summary>
        internal Point3? Elbow;
        internal int Attempts;
    }
}
