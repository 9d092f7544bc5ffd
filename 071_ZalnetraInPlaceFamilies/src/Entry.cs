/*
 * Provides the command entry points: two forward to the refamily and batch tools, and a lab
 * command opens a modal window whose Audit, Verify Pair and Create Review buttons share one
 * handler run against the active project. That handler builds an AuditReport and passes it to
 * Inspector or Trial. It then sets an outcome string, saves the report as JSON and text, and shows
 * the text; a retained review closes the window so its view can be activated afterwards.
 * AuditReport, ElementAudit, MatchDiagnostics and the deletion records are data containers filled
 * by the checks. DeletionImpact deletes a source inside a rolled-back subtransaction to learn its
 * dependency set, and DeletionImpactPolicy judges that set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Rocks.ArrayFamilyByPath;
using WinForms = System.Windows.Forms;

namespace Zalnetra.InPlaceFamilies
{
    public static class Entry
    {
        public static void Execute(UIApplication app)
        {
            ReFamilyEntry.Execute(app);
        }

        public static void ExecuteBatchLab(UIApplication app)
        {
            BatchEntry.Execute(app);
        }

        /// <summary>
        /// Refuses to run without an open project document, because the trial places a family and
        /// instances into a project. The retained view is switched to only after the modal window
        /// has closed.
        /// </summary>
        public static void ExecuteLab(UIApplication app)
        {
            if (app.ActiveUIDocument == null)
                throw new InvalidOperationException("Open a project first.");
            Document doc = app.ActiveUIDocument.Document;
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException("This tool requires a project, not a family document.");

            // Carries the review view id out of the button handler; zero means nothing to open.
            long reviewToOpen = 0;
            using (LabWindow window = new LabWindow())
            {
                // Shared handler. Audit passes (false, false), Verify Pair passes (true, false)
                // and Create Review passes (true, true); retain is only read inside the trial
                // branch.
                Action<bool, bool> run = delegate(bool trial, bool retain)
                {
                    window.Busy(true);
                    // A fresh report for every click, so results of an earlier button press never
                    // mix into the new run.
                    AuditReport report = new AuditReport(doc);
                    try
                    {
                        if (trial)
                        {
                            IList<ElementId> ids = app.ActiveUIDocument.Selection.GetElementIds().ToList();
                            // With nothing selected, Trial.ChoosePair supplies the pair, so the
                            // confirmation below lists the ids actually used rather than an empty
                            // set.
                            if (ids.Count == 0)
                                ids = Trial.ChoosePair(doc, report);
                            // Only a retaining run asks for confirmation. Declining returns inside
                            // the try, so the finally block still saves and shows the report,
                            // which keeps its default CANCELLED outcome.
                            if (retain && !ZalnetraUi.Confirm(window, "InPlace Families",
                                "Create Review Pair",
                                "Create a retained review for source IDs " + string.Join(", ",
                                ids.Select(x => ReFamilyApi.Number(x).ToString()).ToArray()) +
                                "? One family, two types and two new instances will remain in this project after successful checks. Both originals remain. No file save or source deletion.",
                                "Create Review"))
                                return;
                            // Searches the configured template folder, then the personal one; only
                            // when both miss is the user asked for an .rft file, and cancelling
                            // that dialog also ends as CANCELLED.
                            string template = FindTemplate(app.Application.FamilyTemplatePath);
                            if (template == null)
                            {
                                using (var dialog = new WinForms.OpenFileDialog())
                                {
                                    dialog.Title = "Generic Model family template";
                                    dialog.Filter = "Revit family template (*.rft)|*.rft";
                                    dialog.InitialDirectory = app.Application.FamilyTemplatePath;
                                    if (dialog.ShowDialog(window) != WinForms.DialogResult.OK) return;
                                    template = dialog.FileName;
                                }
                            }
                            report.Messages.Add("Family template: " + template);
                            Trial.Verify(doc, ids, template, report, retain);
                        }
                        else
                        {
                            Inspector.Inspect(doc, app.ActiveUIDocument.Selection.GetElementIds().ToList(), report);
                        }
                        // A retained review takes precedence over the trial or audit wording, and
                        // this line is only reached when Verify or Inspect returned without
                        // throwing.
                        report.Outcome = report.ReviewRetained
                            ? "VERIFIED REVIEW PAIR RETAINED; ORIGINALS KEPT; FILE NOT SAVED"
                            : (trial ? "GEOMETRY, TYPE AND INSTANCE DATA TRIAL VERIFIED; ORIGINALS RETAINED; PERMANENT CONVERSION NOT ENABLED"
                                     : "AUDIT COMPLETE; NO MODEL CHANGES");
                    }
                    catch (Exception ex)
                    {
                        // A failure after the pair was kept is reported apart from NOT VERIFIED,
                        // since the model already holds the review pair; the full exception text,
                        // including the stack, goes into the messages.
                        report.Outcome = report.ReviewRetained ? "REVIEW RETAINED; POST-CREATE ISSUE" : "NOT VERIFIED";
                        report.Messages.Add(ex.ToString());
                    }
                    finally
                    {
                        // Saves before filling the window so the shown text includes the report
                        // path. A write failure becomes a message instead of escaping, which would
                        // skip Busy(false) below.
                        try { report.Save(); }
                        catch (Exception error) { report.Messages.Add("REPORT WRITE FAILED: " + error.Message); }
                        window.Report.Text = report.Text();
                        window.Busy(false);
                        // Closing ends ShowDialog, so the view switch after the using block can
                        // run.
                        if (report.ReviewRetained)
                        {
                            reviewToOpen = report.ReviewViewId;
                            window.Close();
                        }
                    }
                };
                window.Audit.Click += delegate { run(false, false); };
                window.Trial.Click += delegate { run(true, false); };
                window.Review.Click += delegate { run(true, true); };
                window.Folder.Click += delegate
                {
                    // Creating the folder first lets Explorer open it even before any report has
                    // been written; the quotes keep paths with spaces intact.
                    Directory.CreateDirectory(AuditReport.Folder);
                    Process.Start("explorer.exe", "\"" + AuditReport.Folder + "\"");
                };
                // The summary reflects the selection at opening; the handler reads the selection
                // again when a button runs.
                window.Report.Text = "InPlace Families 0.1.11\r\n\r\n" +
                    "Document: " + doc.Title + "\r\n" +
                    "Selected elements: " + app.ActiveUIDocument.Selection.GetElementIds().Count + "\r\n\r\n" +
                    "Audit: read-only\r\n" +
                    "Pair: " + (app.ActiveUIDocument.Selection.GetElementIds().Count == 0 ? "Automatic candidate" : "Current selection") + "\r\n" +
                    "Verify Pair: temporary\r\nCreate Review: retained pair, originals kept\r\nSource deletion: unavailable";
                // WindowOwner wraps the host main window handle so the dialog is modal over it.
                window.ShowDialog(new WindowOwner(app.MainWindowHandle));
            }

            if (reviewToOpen > 0)
            {
                try
                {
                    // Activates the stored view and zooms only the open UI view whose id number
                    // matches. Any failure falls back to a message that tells the user where to
                    // find the retained view.
                    app.ActiveUIDocument.ActiveView = (View)doc.GetElement(ReFamilyApi.Id(reviewToOpen));
                    foreach (UIView view in app.ActiveUIDocument.GetOpenUIViews())
                        if (ReFamilyApi.Number(view.ViewId) == reviewToOpen) view.ZoomToFit();
                }
                catch (Exception error)
                {
                    ZalnetraUi.ShowMessage(new WindowOwner(app.MainWindowHandle), "InPlace Families",
                        "Review Pair Retained", "The review pair is retained. Open the ZENTANOR_InPlace_Review view in the Project Browser. View opening failed: " + error.Message,
                        WinForms.MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Returns the first existing file from four fixed relative names, tried under the
        /// configured root first and then under a per-user Family Templates folder in Documents.
        /// Blank roots are skipped, and null means nothing was found. For example, a root holding
        /// only English/Metric Generic Model.rft returns that file on its second candidate.
        /// </summary>
        internal static string FindTemplate(string configuredRoot)
        {
            string personal = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Autodesk", "RVT 2024", "Family Templates");
            foreach (string root in new [] { configuredRoot, personal })
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                foreach (string suffix in new [] {
                    "Metric Generic Model.rft", "English/Metric Generic Model.rft",
                    "Generic Model.rft", "English-Imperial/Generic Model.rft" })
                {
                    // Suffixes are written with forward slashes and converted to the platform
                    // separator before combining.
                    string candidate = Path.Combine(root, suffix.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        private sealed class WindowOwner : WinForms.IWin32Window
        {
            public WindowOwner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }

    /// <summary>
    /// Gathers everything one run produces and is written out as a whole by Save. Progress is an
    /// optional phase callback, and UpdateProgress does nothing when none is attached.
    /// </summary>
    public sealed class AuditReport
    {
        internal Action<string, int, int> Progress;
        /// <summary>
        /// Build holds the executing assembly's name. Utc holds the creation time in the round-trip
        /// "o" format.
        /// </summary>
        public string Build = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        public string Utc = DateTime.UtcNow.ToString("o");
        /// <summary>
        /// Outcome and Rollback start as CANCELLED and NOT STARTED, so a run that stops early is
        /// still reported with these values.
        /// </summary>
        public string DocumentTitle, DocumentPath, RevitVersion, Outcome = "CANCELLED", Rollback = "NOT STARTED";
        public bool ReviewRetained;
        /// <summary>
        /// Set together with ReviewRetained when a pair is kept; Entry opens this view only when
        /// the id is positive.
        /// </summary>
        public long ReviewViewId;
        public List<string> Messages = new List<string>();
        public List<ElementAudit> Elements = new List<ElementAudit>();
        public List<MatchDiagnostics> MatchChecks = new List<MatchDiagnostics>();
        public List<ElementDataRecord> ParameterData = new List<ElementDataRecord>();
        public PartsInspectionRecord PartsInspection;
        public List<DeletionImpactRecord> DeletionImpacts = new List<DeletionImpactRecord>();
        public NestedVolumeRecord NestedVolume;
        public string ReportPath;
        internal void UpdateProgress(string phase, int part = 0, int parts = 0)
        {
            if (Progress != null) Progress(phase, part, parts);
        }

        public AuditReport(Document doc)
        {
            DocumentTitle = doc.Title;
            DocumentPath = doc.PathName;
            RevitVersion = doc.Application.VersionNumber;
        }

        public static string Folder
        {
            get { return ReFamilyWorkspace.DirectoryFor("reports"); }
        }

        /// <summary>
        /// Builds the plain-text form in a fixed order: outcome header, messages, match
        /// diagnostics, per-element geometry, parameter inventories, a closing note and the report
        /// path.
        /// </summary>
        public string Text()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(Outcome).AppendLine("Rollback: " + Rollback).AppendLine("Document: " + DocumentTitle).AppendLine("Build: " + Build);
            foreach (string message in Messages) text.AppendLine(message);
            foreach (MatchDiagnostics diagnostics in MatchChecks)
            {
                text.AppendLine().AppendLine("Match check: " + diagnostics.Name +
                    "; transforms: " + diagnostics.Transforms +
                    "; solid comparisons: " + diagnostics.SolidComparisons);
                foreach (System.Collections.Generic.KeyValuePair<string, int> reason in diagnostics.Rejections)
                    text.AppendLine("  " + reason.Key + ": " + reason.Value);
                foreach (System.Collections.Generic.KeyValuePair<string, int> observation in diagnostics.Observations)
                    text.AppendLine("  Observation - " + observation.Key + ": " + observation.Value);
                foreach (System.Collections.Generic.KeyValuePair<string, int> proof in diagnostics.Proofs)
                    text.AppendLine("  Verified solid assignments via " + proof.Key + ": " + proof.Value);
                foreach (string example in diagnostics.Examples)
                    text.AppendLine("  " + example);
            }
            foreach (ElementAudit item in Elements)
            {
                text.AppendLine().AppendLine("ID " + item.Id + " | " + item.Category + " | " + item.Family);
                text.AppendLine("Solids: " + item.Solids + " | Meshes: " + item.Meshes + " | Other: " + item.Other);
                text.AppendLine("Nested geometry instances: " + item.NestedGeometryInstances +
                    " | Traversal depth: " + item.MaxGeometryDepth);
                // Invariant culture with G12 keeps the volume text the same on any machine locale.
                text.AppendLine("Volume (ft3): " + item.Volume.ToString("G12", System.Globalization.CultureInfo.InvariantCulture));
                foreach (string issue in item.Issues) text.AppendLine("  " + issue);
            }
            foreach (ElementDataRecord record in ParameterData)
            {
                text.AppendLine().AppendLine(record.Scope + " DATA | " + record.Id + " | " + record.Family + " | " + record.Name);
                foreach (ParameterRecord item in record.Parameters)
                {
                    // An unset parameter prints <unset>. A set one prefers its display value, then
                    // its raw value, then <null>.
                    text.AppendLine("  " + item.Name + " [" + item.Id + "; " + item.Storage + "] = " +
                        (item.HasValue ? item.DisplayValue ?? item.RawValue ?? "<null>" : "<unset>") +
                        (item.ReadOnly ? " [READ-ONLY]" : "") + (item.Shared ? " [SHARED " + item.SharedGuid + "]" : ""));
                    foreach (string parameterIssue in item.Issues) text.AppendLine("    " + parameterIssue);
                }
                foreach (string issue in record.Issues) text.AppendLine("  " + issue);
            }
            text.AppendLine().AppendLine("Parameter data above is an inventory, not proof of transfer. Materials are not required by the BOSS.");
            text.AppendLine().AppendLine("Report: " + ReportPath);
            return text.ToString();
        }

        /// <summary>
        /// Each save builds a new stem from the UTC time to the millisecond plus eight hex
        /// characters of a new GUID, so saves rarely share a name. The .txt file reuses the stem.
        /// ReportPath is assigned before either file is written, so Text includes it.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            string stem = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ReportPath = System.IO.Path.Combine(Folder, stem + ".json");
            File.WriteAllText(ReportPath, new ReFamilyJson { MaxJsonLength = 16000000 }.Serialize(this), System.Text.Encoding.UTF8);
            File.WriteAllText(System.IO.Path.ChangeExtension(ReportPath, ".txt"), Text(), System.Text.Encoding.UTF8);
        }
    }

    /// <summary>
    /// Per-element geometry tally: counts of solids, meshes and other objects, nesting depth and
    /// volume in cubic feet, as Text prints them.
    /// </summary>
    public sealed class ElementAudit
    {
        public long Id;
        public string UniqueId, Family, Category;
        public long CategoryId;
        public int Solids, Meshes, Other;
        public int NestedGeometryInstances, MaxGeometryDepth;
        public double Volume;
        public List<string> Issues = new List<string>();
        public List<PartAudit> Parts = new List<PartAudit>();
    }

    public sealed class PartAudit
    {
        public double Volume, Area;
        public long MaterialId;
        public string MaterialName;
        public int Faces, Edges;
        public Dictionary<string, int> FaceKinds;
    }

    /// <summary>
    /// Counts, by reason, why candidate matches were rejected, which methods proved them, and
    /// neutral observations. It also keeps a few example lines for the text report.
    /// </summary>
    public sealed class MatchDiagnostics
    {
        public string Name;
        public int Transforms, SolidComparisons;
        public Dictionary<string, int> Rejections = new Dictionary<string, int>();
        public Dictionary<string, int> Proofs = new Dictionary<string, int>();
        public Dictionary<string, int> Observations = new Dictionary<string, int>();
        public List<string> Examples = new List<string>();

        /// <summary>
        /// TryGetValue leaves previous at 0 for a new key, so only the first sighting of a reason
        /// adds an example. At most ten examples are kept across observations and rejections
        /// together.
        /// </summary>
        public void Observe(string reason, string detail)
        {
            int previous;
            Observations.TryGetValue(reason, out previous);
            Observations[reason] = previous + 1;
            if (previous == 0 && detail != null && Examples.Count < 10)
                Examples.Add(reason + ": " + detail);
        }

        /// <summary>
        /// Always returns false, so a caller can return the call directly from a boolean check. It
        /// counts and caps examples the same way as Observe.
        /// </summary>
        public bool Reject(string reason, string detail)
        {
            int previous;
            Rejections.TryGetValue(reason, out previous);
            Rejections[reason] = previous + 1;
            if (previous == 0 && detail != null && Examples.Count < 10)
                Examples.Add(reason + ": " + detail);
            return false;
        }

        /// <summary>
        /// The mirror of Reject: returns true and only counts the proving method, without adding
        /// examples.
        /// </summary>
        public bool Accept(string method)
        {
            int previous;
            Proofs.TryGetValue(method, out previous);
            Proofs[method] = previous + 1;
            return true;
        }
    }

    /// <summary>
    /// One solid piece of a shape, with its material, volume and centroid.
    /// </summary>
    internal sealed class Part
    {
        public Solid Solid;
        public ElementId Material;
        public double Volume;
        public XYZ Centroid;
        public readonly List<Tuple<double, XYZ>> Directions = new List<Tuple<double, XYZ>>();
        public readonly List<Point3> AnchorPoints = new List<Point3>();
    }

    internal sealed class Shape : IDisposable
    {
        /// <summary>
        /// Starts at construction, so Elapsed measures time since this Shape was created.
        /// </summary>
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        public int GeometryObjects;
        public readonly List<Part> Parts = new List<Part>();
        public FamilyInstance Source;
        public ElementAudit Audit;

        /// <summary>
        /// Returns the volume-weighted mean of the part centroids. Parts of volume 1 and 3 at x=0
        /// and x=4 give x = 0*0.25 + 4*0.75 = 3. A total of 1e-15 or less, which includes having no
        /// parts, throws instead of dividing by zero.
        /// </summary>
        public XYZ Center()
        {
            double volume = Parts.Sum(x => x.Volume);
            if (volume <= 1e-15) throw new InvalidOperationException("No closed positive-volume solid geometry.");
            XYZ total = XYZ.Zero;
            foreach (Part part in Parts) total += part.Centroid * (part.Volume / volume);
            return total;
        }

        /// <summary>
        /// Disposes every part's solid and empties the list, so Center throws if called afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (Part part in Parts) part.Solid.Dispose();
            Parts.Clear();
        }
    }

    internal static class DeletionImpact
    {
        /// <summary>
        /// Deletes the source inside a subtransaction only to collect the ids that would go with
        /// it, then rolls back; it needs an open transaction around it. An unconfirmed rollback, or
        /// an original not found by unique id afterwards, throws as critical so the caller stops.
        /// </summary>
        public static DeletionImpactRecord Probe(Document doc, FamilyInstance source, AuditReport report)
        {
            DeletionImpactRecord record = new DeletionImpactRecord
            {
                SourceId = ReFamilyApi.Number(source.Id), SourceUniqueId = source.UniqueId
            };
            // Read before the delete so the family and its types can be classified after rollback.
            string familyUid = source.Symbol.Family.UniqueId;
            long[] actual;
            using (SubTransaction probe = new SubTransaction(doc))
            {
                if (probe.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Cannot start dependency probe.");
                try
                {
                    actual = doc.Delete(source.Id).Select(id => ReFamilyApi.Number(id)).ToArray();
                }
                finally
                {
                    // Rolling back in finally restores the model even when Delete throws.
                    if (probe.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("CRITICAL: dependency probe rollback not confirmed.");
                }
            }
            doc.Regenerate();
            if (doc.GetElement(record.SourceUniqueId) == null)
                throw new InvalidOperationException("CRITICAL: original missing after dependency probe rollback.");
            // Classifies ids in ascending order. Unresolvable ids and lookup errors are recorded
            // on the entry, not thrown, so one odd element does not lose the rest of the set.
            foreach (long id in actual.OrderBy(x => x))
            {
                DeletionImpactElement item = new DeletionImpactElement { Id = id, Relationship = "Unclassified dependency" };
                record.Elements.Add(item);
                try
                {
                    Element element = doc.GetElement(ReFamilyApi.Id(id));
                    if (element == null)
                    {
                        item.Relationship = "Unavailable after rollback";
                        continue;
                    }
                    item.UniqueId = element.UniqueId;
                    item.Class = element.GetType().FullName;
                    item.Name = element.Name;
                    item.Category = element.Category == null ? "<none>" : element.Category.Name;
                    // Checked in order: the original instance, then the family by unique id, then
                    // any type of that family. Anything else stays "Unclassified dependency".
                    if (element.UniqueId == record.SourceUniqueId)
                        item.Relationship = "Requested original";
                    else if (element.UniqueId == familyUid)
                        item.Relationship = "Original in-place family definition";
                    else if (element is FamilySymbol &&
                        ((FamilySymbol)element).Family.UniqueId == familyUid)
                        item.Relationship = "Original in-place family type";
                }
                catch (Exception error)
                {
                    item.Relationship = "Unclassified: " + error.Message;
                }
            }
            // The record and one message line per dependency go into the report, so the deletion
            // set is visible in both the JSON and the text.
            report.DeletionImpacts.Add(record);
            report.Messages.Add("Deletion probe ROLLED BACK | original " + record.SourceId +
                " | actual deletion set: " + actual.Length);
            foreach (DeletionImpactElement item in record.Elements)
                report.Messages.Add("  Dependency " + item.Id + " | " + item.Class + " | " +
                    item.Category + " | " + item.Name + " | " + item.Relationship);
            return record;
        }
    }

    public sealed class DeletionImpactRecord
    {
        public long SourceId;
        public string SourceUniqueId;
        public List<DeletionImpactElement> Elements = new List<DeletionImpactElement>();
    }

    public sealed class DeletionImpactElement
    {
        public long Id;
        public string UniqueId, Class, Category, Name, Relationship;
    }

    /// <summary>
    /// Approves deletion only for a record that matches this source, has at least one entry, has no
    /// null entries and no duplicate ids, and has exactly one entry marked Requested original.
    /// Every other element blocks, except the family and its types when exclusiveFamily is set and
    /// their unique id is known. For example, {source, family, type, dimension} blocks only on the
    /// dimension; without exclusiveFamily it blocks on three.
    /// </summary>
    internal static class DeletionImpactPolicy
    {
        internal static bool Allows(DeletionImpactRecord impact, string sourceUid, bool exclusiveFamily,
            out List<DeletionImpactElement> blocked)
        {
            // blocked stays empty when the record fails the checks below, so false with no blocked
            // items means the record itself was rejected.
            blocked = new List<DeletionImpactElement>();
            if (impact == null || impact.Elements == null || impact.SourceUniqueId != sourceUid ||
                impact.Elements.Any(e => e == null) || impact.Elements.Count == 0 ||
                impact.Elements.Select(e => e.Id).Distinct().Count() != impact.Elements.Count ||
                impact.Elements.Count(e => e.Id == impact.SourceId && e.UniqueId == sourceUid &&
                    e.Relationship == "Requested original") != 1)
                return false;
            foreach (DeletionImpactElement item in impact.Elements)
            {
                if (item.Id == impact.SourceId && item.UniqueId == sourceUid) continue;
                if (exclusiveFamily && !String.IsNullOrEmpty(item.UniqueId) &&
                    (item.Relationship == "Original in-place family definition" ||
                     item.Relationship == "Original in-place family type")) continue;
                blocked.Add(item);
            }
            return blocked.Count == 0;
        }

        /// <summary>
        /// True when the recorded ids and a fresh actual deletion set hold the same ids and the
        /// record has no duplicates. Repeats in actual are tolerated, because SetEquals ignores
        /// duplicates on that side.
        /// </summary>
        internal static bool SameSet(DeletionImpactRecord impact, IEnumerable<long> actual)
        {
            return impact != null && impact.Elements != null && actual != null &&
                !impact.Elements.Any(e => e == null) &&
                new HashSet<long>(impact.Elements.Select(e => e.Id)).SetEquals(actual) &&
                impact.Elements.Select(e => e.Id).Distinct().Count() == impact.Elements.Count;
        }
    }
}
