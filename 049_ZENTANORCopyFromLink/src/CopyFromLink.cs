/*
 * Implements a Revit external command that copies model elements from a linked Revit model into
 * the host project. Control runs from the command through CommandFlow: it takes or prompts for one
 * link instance, scans it, lets the user pick categories in a form, hands the scan and choices to
 * the copy runner, and shows the resulting report. The remaining types support that run. They
 * match copied elements by position, reserve conflict-free names, keep a timestamped diagnostic
 * journal, and track which source types map to which host types. They also describe link
 * transforms, decide which transaction failures force a rollback, and record element changes in
 * the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Events;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Rocks.ArrayFamilyByPath;

namespace ZENTANOR.CopyFromLink
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CopyFromLinkCommand : IExternalCommand
    {
        /// <summary>
        /// Starts a real copy: the probe flag is false, so changes are meant to be committed, and
        /// no failure is injected.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            return CommandFlow.Execute(data, ref message, false, 0);
        }
    }

    /// <summary>
    /// Restricts interactive picking to whole link instances. AllowReference always returns false,
    /// so faces, edges and points inside the link cannot be picked.
    /// </summary>
    internal sealed class LinkFilter : ISelectionFilter
    {
        public bool AllowElement(Element element) { return element is RevitLinkInstance; }
        public bool AllowReference(Reference reference, XYZ point) { return false; }
    }

    /// <summary>
    /// Wraps Revit's main window handle so the dialogs shown by the command are owned by the Revit
    /// window.
    /// </summary>
    internal sealed class RevitOwner : IWin32Window
    {
        public IntPtr Handle { get; private set; }
        public RevitOwner(UIApplication app) { Handle = app.MainWindowHandle; }
    }

    internal static class CommandFlow
    {
        /// <summary>
        /// The probe and injectFailureAfter arguments are passed unchanged to the form and the copy
        /// runner. Any exception other than a picking cancellation is shown in full and turned into
        /// Result.Failed with its message.
        /// </summary>
        public static Result Execute(ExternalCommandData data, ref string message, bool probe, int injectFailureAfter)
        {
            IWin32Window native = new RevitOwner(data.Application);
            try
            {
                UIDocument ui = data.Application.ActiveUIDocument;
                if (ui == null) throw new InvalidOperationException("Open an editable host project first.");
                RevitLinkInstance link = SelectLink(ui);
                LinkScan scan = LinkCollector.Collect(ui.Document, link);
                // A link with no copyable categories still gets a preflight report, but the
                // command ends as cancelled before any form or transaction.
                if (scan.Categories.Count == 0)
                {
                    scan.Report.Summary = "This link has no standalone physical model elements available for copying.";
                    ZalnetraUi.ShowReport(native, "Copy from Link", "Preflight report", scan.Report.ToString());
                    return Result.Cancelled;
                }

                ISet<long> selected;
                using (CopyFromLinkForm form = new CopyFromLinkForm(link.Name, scan.Categories, probe))
                {
                    // Closing the form without OK cancels the command, and nothing has been
                    // changed by then.
                    if (form.ShowDialog(native) != DialogResult.OK) return Result.Cancelled;
                    selected = form.SelectedCategories;
                }
                CopyReport report = CopyRunner.Run(scan, selected, probe, injectFailureAfter);
                ZalnetraUi.ShowMessage(
                    native,
                    "Copy from Link",
                    report.Committed ? "Copy Complete" : "Copy Failed",
                    report.ToString(),
                    report.FailedCount == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // The operator precedence groups this as Committed OR (probe AND NativeVerified).
                // A rollback-only probe therefore counts as success when native verification
                // completed, even though nothing was committed.
                return report.Committed || probe && report.NativeVerified ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                ZalnetraUi.ShowReport(native, "Copy from Link", "Copy unavailable", exception.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// A preselection of exactly one element that is a link instance is used without prompting.
        /// Any other preselection, including several links, falls through to an interactive pick.
        /// </summary>
        internal static RevitLinkInstance SelectLink(UIDocument ui)
        {
            ICollection<ElementId> selected = ui.Selection.GetElementIds();
            if (selected.Count == 1 && ui.Document.GetElement(selected.First()) is RevitLinkInstance chosen)
                return chosen;

            Reference reference = ui.Selection.PickObject(ObjectType.Element, new LinkFilter(), "Select one Revit link instance");
            if (!(ui.Document.GetElement(reference.ElementId) is RevitLinkInstance link))
                throw new InvalidOperationException("The selected element is not a Revit link instance.");
            return link;
        }
    }

    internal sealed class CategoryChoice
    {
        public long Id;
        public string Name;
        public int Count;
        /// <summary>
        /// The text is what a list shows, for example "Walls (12)".
        /// </summary>
        public override string ToString() { return Name + " (" + Count + ")"; }
    }

    /// <summary>
    /// Groups candidate ids by element kind and by a grid cell of the point's position, so Find
    /// only compares against nearby entries.
    /// </summary>
    internal sealed class CopyMatchIndex
    {
        /// <summary>
        /// A cell is far larger than the 1e-06 match tolerance, so any match lies in the point's
        /// own cell or an adjacent one. For example, x = 0.0099999 falls in cell 0 and x =
        /// 0.0100001 in cell 1, and each cell's neighbourhood covers the other.
        /// </summary>
        const double Cell = 0.01; // buckets searched with a 27-bucket neighbourhood
        readonly Dictionary<string, List<KeyValuePair<long, Vector>>> buckets =
            new Dictionary<string, List<KeyValuePair<long, Vector>>>();
        readonly HashSet<long> consumed = new HashSet<long>();

        /// <summary>
        /// The checked conversion throws on coordinates too large for a long cell index instead of
        /// letting them wrap silently.
        /// </summary>
        static long Axis(double value) { return checked((long)Math.Floor(value / Cell)); }
        /// <summary>
        /// The kind is length-prefixed so it cannot run into the numeric cell indices and produce a
        /// colliding key.
        /// </summary>
        static string Key(string kind, long x, long y, long z) { return CopyPolicy.Encode(kind) + x + ":" + y + ":" + z; }

        public void Add(long id, string kind, Vector point)
        {
            if (!point.Near(point, 0) || id <= 0L) throw new InvalidOperationException("Invalid match entry.");
            string key = Key(kind, Axis(point.X), Axis(point.Y), Axis(point.Z));
            List<KeyValuePair<long, Vector>> values;
            if (!buckets.TryGetValue(key, out values)) buckets.Add(key, values = new List<KeyValuePair<long, Vector>>());
            values.Add(new KeyValuePair<long, Vector>(id, point));
        }

        /// <summary>
        /// Returns every unconsumed id of the same kind within 1e-06 of the point, sorted ascending
        /// so the result does not depend on dictionary order.
        /// </summary>
        public IEnumerable<long> Find(string kind, Vector point)
        {
            long cx = Axis(point.X), cy = Axis(point.Y), cz = Axis(point.Z);
            List<long> matches = new List<long>();
            for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++) for (long dz = -1; dz <= 1; dz++)
            {
                List<KeyValuePair<long, Vector>> values;
                if (!buckets.TryGetValue(Key(kind, cx + dx, cy + dy, cz + dz), out values)) continue;
                matches.AddRange(values.Where(p => !consumed.Contains(p.Key) && p.Value.Near(point, 1e-06)).Select(p => p.Key));
            }
            return matches.OrderBy(id => id);
        }

        /// <summary>
        /// Consumed ids are dropped from later Find results. Consuming the same id twice throws,
        /// which enforces a one-to-one pairing.
        /// </summary>
        public void Consume(long id) { if (!consumed.Add(id)) throw new InvalidOperationException("A copied root was matched more than once."); }
    }

    internal static class IncomingNames
    {
        /// <summary>
        /// Keeps the original name when force is false and it is still free. Otherwise it truncates
        /// the original so the name plus suffix is at most 220 characters, then appends _1, _2 and
        /// so on until the name is free. With the 32-character suffix from IncomingSuffix, the
        /// original is cut to 188 characters. Every returned name is added to occupied.
        /// </summary>
        public static string Reserve(string original, string suffix, ISet<string> occupied, bool force)
        {
            string unnecessary;
            if (!force && occupied.Add(original)) return original;
            string baseName = original.Substring(0, Math.Min(original.Length, Math.Max(0, 220 - suffix.Length))) + suffix;
            unnecessary = baseName;
            int counter = 1;
            while (!occupied.Add(unnecessary))
                unnecessary = baseName + "_" + (counter++).ToString(CultureInfo.InvariantCulture);
            return unnecessary;
        }
    }

    internal sealed class CopyDiagnostics
    {
        readonly Action<string> journal;
        readonly List<string> entries = new List<string>();
        /// <summary>
        /// Built from the UTC start time plus eight hex characters of a new GUID. It tags every
        /// journal line and names the log file.
        /// </summary>
        readonly string runId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string CurrentOperation { get; private set; }
        public string FailureDetail { get; private set; }
        public string LoggingWarning { get; private set; }
        public CopyDiagnostics(Action<string> journal) { this.journal = journal; }

        /// <summary>
        /// Record the current operation before attempting it, so Fail can say which step was
        /// running when an exception arrived.
        /// </summary>
        public void Step(string operation) { CurrentOperation = operation; Record("STEP " + operation); }
        public void Fail(Exception exception)
        {
            FailureDetail = "Operation: " + CurrentOperation + Environment.NewLine + exception;
            Record("FAILED " + FailureDetail);
        }
        void Record(string value)
        {
            string entry = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " [17" +
                " Copy from Link " + runId + "] " + value;
            entries.Add(entry);
            if (journal == null) return;
            // A failing journal callback never interrupts the copy. Only the latest failure is
            // kept in LoggingWarning, and the entry is still kept in memory.
            try { journal(entry); }
            catch (Exception exception) { LoggingWarning = "Native journal logging unavailable: " + Describe(exception); }
        }
        /// <summary>
        /// Writes all entries followed by the report as UTF-8 without a byte-order mark. It returns
        /// the file path, or null with LoggingWarning set if the write fails.
        /// </summary>
        public string Save(string directory, string report)
        {
            try
            {
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, "copy-" + runId + ".log");
                File.WriteAllText(path, string.Join(Environment.NewLine, entries.ToArray()) + Environment.NewLine + report, new UTF8Encoding(false));
                return path;
            }
            catch (Exception exception) { LoggingWarning = "Diagnostic file could not be written: " + Describe(exception); return null; }
        }
        /// <summary>
        /// Reports the innermost exception, because wrapper exceptions usually carry less specific
        /// text. Its HResult is shown as eight hex digits.
        /// </summary>
        public static string Describe(Exception exception)
        {
            if (exception == null) return "Unknown failure (no exception supplied).";
            Exception root = exception;
            while (root.InnerException != null) root = root.InnerException;
            string detail = root.Message;
            return root.GetType().FullName + " (0x" + root.HResult.ToString("X8", CultureInfo.InvariantCulture) + ")" +
                ": " + (string.IsNullOrWhiteSpace(detail) ? "Revit supplied no error text." : detail.Trim());
        }
    }
    internal sealed class CopyProvenance
    {
        // Directed source→host map.
        readonly Dictionary<long, long> pairs = new Dictionary<long, long>();
        /// <summary>
        /// Enforces a one-to-one pairing: non-positive ids, a source already paired with another
        /// host, or a host already claimed by another source all throw. Registering an identical
        /// pair again is accepted. Checking the host side scans every pair.
        /// </summary>
        public void Register(long sourceId, long hostId)
        {
            long old; 
            if (sourceId <= 0 || hostId <= 0 || (pairs.TryGetValue(sourceId, out old) && old != hostId) ||
                pairs.Any(p => p.Value == hostId && p.Key != sourceId)) throw new InvalidOperationException("TypeProvenanceChanged");
            pairs[sourceId] = hostId;
        }
        /// <summary>
        /// Requires that exactly one of isSource and isHost is true and that at least one id is
        /// given. Every id must then be a registered source id when asked about the source
        /// document, or a registered host id when asked about the host.
        /// </summary>
        public bool Allows(bool isSource, bool isHost, IEnumerable<long> duplicateIds)
        {
            long[] ids = duplicateIds.ToArray();
            return isSource != isHost && ids.Length != 0 && ids.All(id => isSource ? pairs.ContainsKey(id) : pairs.ContainsValue(id));
        }
    }

    /// <summary>
    /// A placement given by an origin and three basis vectors, like a Revit Transform.
    /// </summary>
    internal sealed class Frame
    {
        public Vector Origin, X, Y, Z;
        public Vector OfVector(Vector v) { return X * v.X + Y * v.Y + Z * v.Z; }
        public Vector OfPoint(Vector v) { return Origin + OfVector(v); }
        /// <summary>
        /// Applies local first, then this frame, so the result maps local coordinates straight into
        /// this frame's outer coordinates.
        /// </summary>
        public Frame Compose(Frame local) { return new Frame { Origin = OfPoint(local.Origin), X = OfVector(local.X), Y = OfVector(local.Y), Z = OfVector(local.Z) }; }
        public double Determinant { get { return X.Cross(Y).Dot(Z); } }
        public bool IsRigid
        {
            get
            {
                // Accepts determinant -1 as well as 1, so mirrored but otherwise orthonormal
                // frames count as rigid. All basis and orthogonality checks use 1e-08.
                return Origin.Near(Origin, 0) && CopyPolicy.Finite(Determinant) && Math.Abs(Math.Abs(Determinant) - 1) < 1e-08 &&
                    Math.Abs(X.Dot(X) - 1) < 1e-08 && Math.Abs(Y.Dot(Y) - 1) < 1e-08 && Math.Abs(Z.Dot(Z) - 1) < 1e-08 &&
                    Math.Abs(X.Dot(Y)) < 1e-08 && Math.Abs(X.Dot(Z)) < 1e-08 && Math.Abs(Y.Dot(Z)) < 1e-08;
            }
        }
        public bool Matches(Frame other)
        {
            return other != null && Origin.Near(other.Origin, 1e-06) && X.Near(other.X, 1e-08) && Y.Near(other.Y, 1e-08) && Z.Near(other.Z, 1e-08);
        }
    }

    internal static class CopyPolicy
    {
        public const double PositionTolerance = 1e-06;
        public const double DirectionTolerance = 1e-08;
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters.
        /// </summary>
        public static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
        public static string IncomingSuffix(string documentKey, string typeKey, string diagnostic)
        {
            // Keeps the first 16 hex characters of the hash, so the suffix is 32 characters long
            // and stays the same for the same inputs.
            return "__ZENTANOR_LINK_" + Hash(Encode(documentKey) + Encode(typeKey) + Encode(diagnostic)).Substring(0, 16);
        }
        /// <summary>
        /// Length-prefixing keeps concatenations unambiguous: "ab" + "c" gives "2:ab1:c" while "a"
        /// + "bc" gives "1:a2:bc". Null encodes as "0:".
        /// </summary>
        public static string Encode(string value) { value = value ?? ""; return value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value; }

        /// <summary>
        /// Picks the lowest id among levels within 1e-06 of the elevation. It returns -1 when none
        /// matches or when the elevation is NaN or infinite.
        /// </summary>
        public static long SelectLevel(IEnumerable<KeyValuePair<long, double>> levels, double elevation)
        {
            return levels.Where(p => Finite(p.Value) && Finite(elevation) && Math.Abs(p.Value - elevation) <= PositionTolerance)
                .Select(p => p.Key).OrderBy(id => id).DefaultIfEmpty(-1L).First();
        }
    }

    internal static class Api
    {
        /// <summary>
        /// Null ids map to -1, which the provenance and match checks reject as non-positive.
        /// </summary>
        public static long Id(ElementId id) { return id == null ? -1L : id.IntegerValue; }
        public static Vector Vector(XYZ v) { return new Vector(v.X, v.Y, v.Z); }
        public static Frame Frame(Transform t) { return new Frame { Origin = Vector(t.Origin), X = Vector(t.BasisX), Y = Vector(t.BasisY), Z = Vector(t.BasisZ) }; }
        public static string DocumentKey(Document document) { return document.ProjectInformation.UniqueId + "|" + document.PathName; }
    }

    internal sealed class AuditRow
    {
        public string Status, SourceId, SourceUniqueId, HostId, Category, Reason;
        /// <summary>
        /// Tabs and line breaks inside fields become spaces, so each row stays one tab-separated
        /// line under the header in ToDiagnosticString.
        /// </summary>
        public override string ToString()
        {
            return string.Join("\t", new[] { Status, SourceId, SourceUniqueId, HostId, Category, Reason }.Select(Clean).ToArray());
        }
        static string Clean(string value) { return (value ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
    }

    internal sealed class CopyReport
    {
        public readonly List<AuditRow> Rows = new List<AuditRow>();
        public bool Committed, Probe, NativeVerified;
        public int CopiedCount, FailedCount;
        public string Summary, Context, FailureDetail, DiagnosticLog;
        public AuditRow Add(string status, Element source, Element host, string reason)
        {
            AuditRow row = new AuditRow { Status = status, SourceId = source == null ? "" : Api.Id(source.Id).ToString(), SourceUniqueId = source == null ? "" : source.UniqueId,
                HostId = host == null ? "" : Api.Id(host.Id).ToString(), Category = source == null || source.Category == null ? "" : source.Category.Name, Reason = reason };
            Rows.Add(row); return row;
        }
        /// <summary>
        /// Relabels rows whose changes were undone by a rollback, keeping the former status at the
        /// start of the reason.
        /// </summary>
        public void RollBackRows()
        {
            foreach (AuditRow row in Rows)
                if (row.Status == "Copied" || row.Status == "DependencyCreated" || row.Status == "Renamed") { row.Reason = row.Status + "; rolled back. " + row.Reason; row.Status = "RolledBack"; }
        }
        public override string ToString()
        {
            return "Copied: " + CopiedCount + Environment.NewLine + "Failed: " + FailedCount;
        }
        public string ToDiagnosticString()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(Summary);
            if (!string.IsNullOrWhiteSpace(FailureDetail)) text.AppendLine(FailureDetail);
            if (!string.IsNullOrWhiteSpace(DiagnosticLog)) text.AppendLine("Diagnostic log: " + DiagnosticLog);
            text.AppendLine(Context);
            text.AppendLine("Committed: " + Committed + "; rollback-only probe: " + Probe + "; native verification completed: " + NativeVerified);
            foreach (IGrouping<string, AuditRow> group in Rows.GroupBy(r => r.Status)) text.AppendLine(group.Key + ": " + group.Count());
            text.AppendLine("Status\tSourceId\tSourceUniqueId\tHostId\tCategory\tReason");
            // Failed rows come first. OrderBy is stable, so rows within each group keep the order
            // they were added.
            foreach (AuditRow row in Rows.OrderBy(r => r.Status == "Failed" ? 0 : 1)) text.AppendLine(row.ToString());
            return text.ToString();
        }
    }

    internal sealed class Candidate { public Element Element; }

    internal sealed class LinkScan
    {
        public Document Host, Source;
        public RevitLinkInstance Link;
        public Transform Total;
        public readonly List<Candidate> Candidates = new List<Candidate>();
        public readonly List<CategoryChoice> Categories = new List<CategoryChoice>();
        public readonly CopyReport Report = new CopyReport();
    }

    /// <summary>
    /// Answers Revit's duplicate-type prompt during copying. It reuses host types only when every
    /// reported type id is proven by registered provenance for the document Revit names; anything
    /// else aborts the copy and records the ids in LastRejection.
    /// </summary>
    internal sealed class VerifiedDuplicates : IDuplicateTypeNamesHandler
    {
        readonly Document source, host;
        readonly CopyProvenance provenance = new CopyProvenance();
        public string LastRejection;
        public VerifiedDuplicates(Document source, Document host) { this.source = source; this.host = host; }
        public void Register(ElementId sourceId, ElementId hostId) { provenance.Register(Api.Id(sourceId), Api.Id(hostId)); }
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            ICollection<ElementId> ids = args.GetTypeIds();
            bool allow = provenance.Allows(DocumentIdentity.Same(args.Document, source), DocumentIdentity.Same(args.Document, host), ids.Select(Api.Id));
            if (allow) return DuplicateTypeAction.UseDestinationTypes;
            LastRejection = "UnprovenDuplicateType: " + string.Join(",", ids.Select(id => Api.Id(id).ToString()).ToArray());
            return DuplicateTypeAction.Abort;
        }
    }

    internal sealed class RollbackFailures : IFailuresPreprocessor
    {
        public string Detail;
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Duplicate-value warnings are removed and their text is kept in Warnings. Any other
        /// failure, including other warnings, is listed in Detail and makes Revit roll the
        /// transaction back.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
            // With no failures Detail is left as it was.
            if (failures.Count == 0) return FailureProcessingResult.Continue;
            List<string> unsafeFailures = new List<string>();
            foreach (FailureMessageAccessor f in failures)
            {
                if (f.GetSeverity() == FailureSeverity.Warning &&
                    f.GetFailureDefinitionId().Equals(BuiltInFailures.GeneralFailures.DuplicateValue))
                {
                    Warnings.Add(f.GetDescriptionText());
                    accessor.DeleteWarning(f);
                }
                else unsafeFailures.Add(f.GetSeverity() + ": " + f.GetDescriptionText());
            }
            Detail = string.Join(" | ", unsafeFailures.ToArray());
            return unsafeFailures.Count == 0 ? FailureProcessingResult.Continue : FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Collects element ids changed in the host document while Recording is true. The sets union
    /// across events, so an id seen in several events is kept once per set until Clear.
    /// </summary>
    internal sealed class ChangeCapture
    {
        public readonly HashSet<ElementId> Added = new HashSet<ElementId>(), Modified = new HashSet<ElementId>(), Deleted = new HashSet<ElementId>();
        public Document Host;
        public bool Recording;
        public void OnChanged(object sender, DocumentChangedEventArgs args)
        {
            if (!Recording || !DocumentIdentity.Same(args.GetDocument(), Host)) return;
            Added.UnionWith(args.GetAddedElementIds());
            Modified.UnionWith(args.GetModifiedElementIds());
            Deleted.UnionWith(args.GetDeletedElementIds());
        }
        public void Clear() { Added.Clear(); Modified.Clear(); Deleted.Clear(); }
    }
}
