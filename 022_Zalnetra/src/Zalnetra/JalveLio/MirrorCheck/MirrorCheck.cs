/*
 * Checks Revit family instances for the mirrored flag, builds a report with one row per instance,
 * keeps user options in a small XML file, and can tint mirrored instances red for a temporary
 * preview. MirrorSession gathers element ids from the stored, current or picked selection in
 * Begin, then expands groups and classifies instances in time-sliced Step calls. Finish commits
 * the result, and Scan and Read run that whole sequence in one go. The committed selection and
 * mirrored ids then feed SelectMirrored, SelectCurrent and the preview, which applies overrides
 * inside a transaction group and rolls them back when the user presses Esc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.MirrorCheck
{
    /// <summary>
    /// One report line for an inspected element. Group and Detail stay null unless the scan sets
    /// them. Status turns the state into display text, and any state other than the two mirror
    /// values shows as Unavailable.
    /// </summary>
    internal sealed class MirrorRow
    {
        internal string Id, Family, Type, Group, Detail;
        internal MirrorState State;
        internal string Status
        {
            get
            {
                return State == MirrorState.Mirrored ? "Mirrored"
                    : State == MirrorState.NotMirrored ? "Not mirrored" : "Unavailable";
            }
        }
    }

    /// <summary>
    /// Rows hold only family instances and missing or failed elements; groups and unsupported
    /// elements are only counted. Summary reports Unsupported as skipped and leaves the Groups
    /// count out.
    /// </summary>
    internal sealed class MirrorReport
    {
        internal readonly List<MirrorRow> Rows = new List<MirrorRow>();
        internal int Unsupported, Groups;
        internal int MirroredCount
        {
            get { return Rows.Count(r => r.State == MirrorState.Mirrored); }
        }

        internal string Summary
        {
            get
            {
                return string.Format("{0} mirrored | {1} not mirrored | {2} unavailable | {3} skipped",
                    MirroredCount, Rows.Count(r => r.State == MirrorState.NotMirrored),
                    Rows.Count(r => r.State == MirrorState.Unavailable), Unsupported);
            }
        }
    }

    internal sealed class MirrorSettings
    {
        /// <summary>
        /// SelectionMode uses the values 0 to 2 that MirrorSession.Begin accepts and defaults to 1,
        /// the pick mode. ResultFilter defaults to 0, and Load accepts 0 to 3 for it.
        /// </summary>
        internal int SelectionMode = 1, ResultFilter;
        internal static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZALNETRA", "MirrorCheck", "settings.xml");
            }
        }

        /// <summary>
        /// Always returns settings. A missing, unreadable, oversized, DTD-bearing or malformed file
        /// leaves the defaults. Each attribute is applied only if it parses as an integer inside
        /// its range, so selection="5" keeps SelectionMode at 1 while a valid filter value is still
        /// read.
        /// </summary>
        internal static MirrorSettings Load(string path)
        {
            MirrorSettings s = new MirrorSettings();
            try
            {
                XmlDocument d = new XmlDocument { XmlResolver = null };
                using (XmlReader r = XmlReader.Create(path, new XmlReaderSettings
                    { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 4096 }))
                    d.Load(r);
                XmlElement e = d.DocumentElement;
                int v;
                // A root element with any other name is ignored, and the defaults come back
                // unchanged.
                if (e != null && e.Name == "MirrorCheck")
                {
                    if (int.TryParse(e.GetAttribute("selection"), out v) && v >= 0 && v <= 2) s.SelectionMode = v;
                    if (int.TryParse(e.GetAttribute("filter"), out v) && v >= 0 && v <= 3) s.ResultFilter = v;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (XmlException) { }
            return s;
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target, then moves it into place
        /// with File.Replace or File.Move, so an interrupted write leaves the temporary file, not
        /// the target, partly written. The finally block deletes the temporary file whenever the
        /// swap did not consume it. Failures are not caught and reach the caller.
        /// </summary>
        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (XmlWriter w = XmlWriter.Create(temp, new XmlWriterSettings { Indent = true }))
                {
                    w.WriteStartElement("MirrorCheck");
                    w.WriteAttributeString("selection", SelectionMode.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("filter", ResultFilter.ToString(CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Limits picking to family instances and groups. Begin uses it for both pick modes, and
    /// HasPreselection uses it to test the current selection.
    /// </summary>
    internal sealed class FamilyFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            return element is FamilyInstance || element is Group;
        }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }

    /// <summary>
    /// Rejects every element and reference, so the PickObjects call in PreviewCurrent can select
    /// nothing and simply waits until the user cancels.
    /// </summary>
    internal sealed class PreviewFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) { return false; }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }

    /// <summary>
    /// Any failure message during the preview transaction makes Revit roll that transaction back
    /// instead of continuing past it.
    /// </summary>
    internal sealed class PreviewFailures : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            return accessor.GetFailureMessages().Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Holds the committed result, which is the selected ids and the mirrored ids. Between Begin
    /// and Finish it also holds the working scan state, and those working fields are null when no
    /// scan is in progress.
    /// </summary>
    internal sealed class MirrorSession
    {
        private readonly Autodesk.Revit.UI.UIDocument ui;
        private readonly Document document;
        private List<ElementId> selected = new List<ElementId>();
        private readonly List<ElementId> mirrored = new List<ElementId>();
        private Queue<ElementId> pending;
        private HashSet<ElementId> visited;
        private MirrorReport working;
        private List<ElementId> workingMirrored;
        private List<ElementId> nextSelection;
        internal MirrorSession(Autodesk.Revit.UI.UIDocument uiDocument) { ui = uiDocument; document = ui.Document; }

        /// <summary>
        /// True when at least one currently selected element is a family instance or group. Ids
        /// that no longer resolve give null, which the filter rejects.
        /// </summary>
        internal bool HasPreselection
        {
            get { return ui.Selection.GetElementIds().Any(id => new FamilyFilter().AllowElement(document.GetElement(id))); }
        }

        internal MirrorReport Scan(int mode)
        {
            // Runs a full scan synchronously. Callers that need to stay responsive call Begin,
            // then call Step until it returns true, then call Finish.
            Begin(mode); do { } while (!Step()); return Finish();
        }

        /// <summary>
        /// Counts every distinct id dequeued, including groups and skipped elements, so it can be
        /// larger than the number of report rows.
        /// </summary>
        internal int Processed { get { return visited == null ? 0 : visited.Count; } }

        /// <summary>
        /// Mode -1 rescans the last committed ids, mode 0 takes the current Revit selection, and
        /// modes 1 and 2 ask the user to pick. If picking is cancelled, the exception leaves Begin
        /// before any field is assigned, so the earlier result and working state stay as they were.
        /// </summary>
        internal void Begin(int mode)
        {
            List<ElementId> source;
            if (mode == -1) source = selected.ToList();
            else if (mode == 0) source = ui.Selection.GetElementIds().ToList();
            else if (mode == 1)
                source = ui.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element,
                    new FamilyFilter(), "Select families or groups to inspect, then Finish").Select(r =>
                    r.ElementId).ToList();
            else if (mode == 2)
                source = ui.Selection.PickElementsByRectangle(new FamilyFilter(),
                    "Select families or groups to inspect").Select(e => e.Id).ToList();
            else throw new ArgumentOutOfRangeException("mode");
            // Duplicate ids are dropped here. nextSelection becomes the stored selection only when
            // Finish succeeds.
            nextSelection = source.Distinct().ToList();
            pending = new Queue<ElementId>(nextSelection); visited = new HashSet<ElementId>(); working = new MirrorReport();
            workingMirrored = new List<ElementId>();
        }

        /// <summary>
        /// Discards only the working state; the last committed selection and mirrored ids remain
        /// usable.
        /// </summary>
        internal void CancelScan()
        {
            pending = null; visited = null; working = null; workingMirrored = null; nextSelection = null;
        }

        /// <summary>
        /// Processes queued ids in slices of at most 128 elements or about 20 ms, whichever ends
        /// first, and returns true once the queue is empty. For example, 300 plain instances need
        /// at least three calls.
        /// </summary>
        internal bool Step()
        {
            if (pending == null) throw new InvalidOperationException("No inspection pending.");
            Stopwatch watch = Stopwatch.StartNew(); int steps = 0;
            while (pending.Count > 0 && steps++ < 128 && watch.ElapsedMilliseconds < 20)
            {
                ElementId id = pending.Dequeue();
                // The visited set drops ids reached twice, such as an instance picked directly and
                // again through its group, or a group nested in another group.
                if (!visited.Add(id)) continue;
                MirrorRow row = new MirrorRow { Id = id.ToString(), Family = "", Type = "", State = MirrorState.Unavailable };
                try
                {
                    Element e = document.GetElement(id);
                    if (e == null) { row.Detail = "Element no longer exists."; working.Rows.Add(row); continue; }
                    Group group = e as Group;
                    // Groups are expanded rather than reported: their member ids join the queue,
                    // nested groups are expanded in turn, and the group's own row is never added.
                    if (group != null)
                    {
                        row.Family = "Group"; row.Type = group.Name; working.Groups++;
                        foreach (ElementId child in group.GetMemberIds()) pending.Enqueue(child);
                        continue;
                    }
                    FamilyInstance instance = e as FamilyInstance;
                    // Elements that are neither groups nor family instances are counted as
                    // unsupported and get no row.
                    if (instance == null) { working.Unsupported++; continue; }
                    FamilySymbol s = instance.Symbol;
                    row.Family = s == null ? "" : s.FamilyName;
                    row.Type = s == null ? instance.Name : s.Name;
                    // For instances where this lookup gives no Group, the Group column stays
                    // empty.
                    Group parent = document.GetElement(instance.GroupId) as Group;
                    row.Group = parent == null ? "" : parent.Name + " [" + parent.Id + "]";
                    row.State = instance.Mirrored ? MirrorState.Mirrored : MirrorState.NotMirrored;
                    // Only mirrored instances are collected, and this list later drives selection
                    // and preview.
                    if (row.State == MirrorState.Mirrored) workingMirrored.Add(id);
                }
                catch (Exception ex) { row.State = MirrorState.Unavailable; row.Detail = ex.Message; }
                working.Rows.Add(row);
            }
            return pending.Count == 0;
        }

        internal MirrorReport Finish()
        {
            // Requires a Begin whose queue Step has fully drained. The report is handed over, and
            // the working ids become the new committed selection and mirrored list.
            if (pending == null || pending.Count != 0) throw new InvalidOperationException("Inspection is incomplete.");
            MirrorReport report = working; selected = nextSelection;
            mirrored.Clear(); mirrored.AddRange(workingMirrored); CancelScan(); return report;
        }

        /// <summary>
        /// Rescans the last committed ids so results reflect the model as it is now. With no
        /// earlier scan the id list is empty, and the report has no rows.
        /// </summary>
        internal MirrorReport Read() { Begin(-1); do { } while (!Step()); return Finish(); }

        private List<ElementId> MirroredIds()
        {
            // Returns a copy, so later scans cannot change the list a caller holds.
            Read(); return new List<ElementId>(mirrored);
        }

        /// <summary>
        /// Rescans before selecting, unlike SelectCurrent, which uses the last stored result.
        /// </summary>
        internal int SelectMirrored()
        {
            List<ElementId> ids = MirroredIds();
            if (ids.Count == 0) throw new InvalidOperationException("No mirrored family instances in this result.");
            ui.Selection.SetElementIds(ids);
            return ids.Count;
        }

        /// <summary>
        /// Refreshes the result by rescanning, then runs the preview on it.
        /// </summary>
        internal string Preview()
        {
            Read(); return PreviewCurrent();
        }

        internal int SelectCurrent()
        {
            if (mirrored.Count == 0) throw new InvalidOperationException("No mirrored family instances in this result.");
            ui.Selection.SetElementIds(new List<ElementId>(mirrored));
            return mirrored.Count;
        }

        /// <summary>
        /// Needs mirrored ids, a document that is not read-only and has no open transaction, and an
        /// active view that accepts element overrides. The overrides are committed in an inner
        /// transaction so they show on screen. The outer transaction group is rolled back in the
        /// finally block, which removes them when the preview ends.
        /// </summary>
        internal string PreviewCurrent()
        {
            List<ElementId> ids = new List<ElementId>(mirrored);
            if (ids.Count == 0) throw new InvalidOperationException("No mirrored family instances in this result.");
            View view = ui.ActiveView;
            if (document.IsReadOnly || document.IsModifiable || view == null || !view.AreGraphicsOverridesAllowed())
                throw new InvalidOperationException("Temporary color preview is unavailable in this view or edit mode. The report and Select mirrored remain available.");
            List<ElementId> original = ui.Selection.GetElementIds().ToList();
            using (TransactionGroup outer = new TransactionGroup(document, "CPT Mirror Check temporary preview"))
            {
                if (outer.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start temporary preview.");
                try
                {
                    using (Transaction t = new Transaction(document, "Temporary mirror color"))
                    {
                        if (t.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start preview graphics.");
                        t.SetFailureHandlingOptions(t.GetFailureHandlingOptions()
                            .SetFailuresPreprocessor(new PreviewFailures()).SetClearAfterRollback(true).SetForcedModalHandling(true));
                        FillPatternElement pattern = new FilteredElementCollector(document).OfClass(typeof(FillPatternElement))
                            .Cast<FillPatternElement>().FirstOrDefault(p => p.GetFillPattern().IsSolidFill);
                        Color red = new Color(230, 35, 45);
                        foreach (ElementId id in ids)
                        {
                            // Starting from the element's existing overrides keeps any setting the
                            // preview does not touch. Lines turn red, and surfaces and cut faces
                            // are also filled red when a solid fill pattern exists.
                            OverrideGraphicSettings settings = new OverrideGraphicSettings(view.GetElementOverrides(id));
                            settings.SetProjectionLineColor(red).SetCutLineColor(red).SetHalftone(false).SetSurfaceTransparency(0);
                            if (pattern != null)
                            {
                                settings.SetSurfaceForegroundPatternId(pattern.Id).SetSurfaceForegroundPatternColor(red).SetSurfaceForegroundPatternVisible(true);
                                settings.SetCutForegroundPatternId(pattern.Id).SetCutForegroundPatternColor(red).SetCutForegroundPatternVisible(true);
                            }
                            view.SetElementOverrides(id, settings);
                        }
                        if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not apply temporary preview graphics.");
                    }
                    // The selection is cleared for the preview and put back from original in the
                    // finally block.
                    ui.Selection.SetElementIds(new List<ElementId>());
                    ui.RefreshActiveView();
                    try
                    {
                        // Blocks here until the user presses Esc. The cancellation exception is
                        // the expected way out and is swallowed.
                        ui.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, new PreviewFilter(),
                            "Mirror Check: mirrored families are red. Zoom/pan to inspect; press Esc to end preview and restore the view.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                }
                finally
                {
                    try
                    {
                        // Rolling back the group undoes the committed override transaction. The
                        // inner finally then restores the original selection and refreshes the
                        // view, even when the rollback fails or throws.
                        if (outer.GetStatus() == TransactionStatus.Started && outer.RollBack() != TransactionStatus.RolledBack)
                            throw new InvalidOperationException("Revit did not confirm temporary preview rollback.");
                    }
                    finally { ui.Selection.SetElementIds(original); ui.RefreshActiveView(); }
                }
            }
            return "Preview ended. Original view graphics and selection restored.";
        }
    }
}
