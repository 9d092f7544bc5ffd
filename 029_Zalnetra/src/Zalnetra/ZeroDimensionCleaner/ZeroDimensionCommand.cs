/*
 * Runs a Revit command that cleans linear dimension chains in the active project view, in one of
 * two ways or both. It can remove near-zero segments by recreating the chain without their
 * references. It can also move colliding segment texts apart along the chain. The command first
 * collects dimensions from the current selection, a window pick or a multi-pick, as chosen in an
 * options dialog. Each chain is then processed in its own nested transaction group, so a failing
 * chain rolls back alone and is listed as skipped. All successful chains are merged into one
 * undoable group. Segment text, overrides and positions are snapshotted before any chain is
 * recreated, restored afterwards and checked against a 0.01 mm tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.ZeroDimensionCleaner {
    /// <summary>
    /// Manual mode is required because Run and ProcessChain open their own transaction groups and
    /// transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ZeroDimensionCommand : IExternalCommand {
        /// <summary>
        /// Lengths are in Revit internal feet, and one foot is 304.8 mm, so 1/30480 ft equals 0.01
        /// mm; every value and position comparison in the class uses this tolerance.
        /// </summary>
        private const double ZeroTolerance = 1.0 / 30480.0;

        /// <summary>
        /// Revit's entry point; it forwards to Run so that the failure message reaches Revit.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return Run(commandData.Application, ref message);
        }

        /// <summary>
        /// Gives the same behaviour to a caller that holds only a UIApplication; the message and
        /// Result are discarded, so failures show only through the message boxes.
        /// </summary>
        public static void RunFromPyRevit(UIApplication application) {
            string message = string.Empty;
            Run(application, ref message);
        }

        /// <summary>
        /// Checks the document and view, asks for options, selects dimensions and processes each
        /// chain, then reports a summary. It returns Cancelled when the dialog is dismissed,
        /// nothing is selected or a pick is aborted.
        /// </summary>
        private static Result Run(UIApplication application, ref string message) {
            var uiDocument = application.ActiveUIDocument;
            if (uiDocument == null || uiDocument.Document == null) {
                message = "Open a Revit project before running Dimension Cleaner.";
                return Result.Failed;
            }

            var document = uiDocument.Document;
            // Family documents, read-only documents and sessions with no active view are refused
            // before any dialog opens.
            if (document.IsFamilyDocument || document.IsReadOnly || uiDocument.ActiveView == null) {
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, "Dimension Cleaner", "Editable project view required", "Open an editable project view containing the dimension chain.", MessageBoxIcon.Warning);
                return Result.Cancelled;
            }

            // The preselection is filtered with the same rule used for picking, and its count is
            // passed to the dialog.
            var preselected = uiDocument.Selection.GetElementIds().Select(document.GetElement).OfType<Dimension>().Where(d => new DimensionFilter().AllowElement(d)).ToList();
            DimensionCleanScope scope; DimensionCleanAction action; double gap, offset;
            // Options are copied into locals so the dialog can be disposed before any interactive
            // picking starts.
            using (var options = new ZeroDimensionOptions(preselected.Count)) {
                if (options.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                scope = options.Scope; action = options.Action; gap = options.GapMillimetres; offset = options.OffsetMillimetres;
            }

            try {
                var dimensions = Select(uiDocument, preselected, scope);
                if (dimensions.Count == 0) return Result.Cancelled;

                int changed = 0, removed = 0, arranged = 0;
                var skipped = new List<string>();
                using (var group = new TransactionGroup(document, "ZENTANOR Dimension Cleaner")) {
                    group.Start();
                    // Duplicates are collapsed by Id text, keeping the first occurrence, so that
                    // no chain is processed twice; a second pass could run on an element that was
                    // already deleted and recreated.
                    foreach (var dimension in dimensions.GroupBy(d => d.Id.ToString()).Select(g => g.First())) {
                        try {
                            int dimensionRemoved, dimensionArranged;
                            ProcessChain(document, dimension, action, gap, offset, out dimensionRemoved, out dimensionArranged);
                            if (dimensionRemoved > 0 || dimensionArranged > 0) changed++;
                            removed += dimensionRemoved;
                            arranged += dimensionArranged;
                        }
                        catch (Exception exception) {
                            // A failure affects only this chain: its inner group has already
                            // rolled back, and the loop carries on with the rest.
                            skipped.Add(dimension.Id + ": " + exception.Message);
                        }
                    }
                    // Assimilate merges every per-chain group into a single undo entry.
                    group.Assimilate();
                }
                string summary;
                switch (action) {
                    case DimensionCleanAction.RemoveZeros:
                        summary = removed + " zero segment(s) removed across " + changed + " changed chain(s). Remaining text positions preserved.";
                        break;
                    case DimensionCleanAction.ResolveClashes:
                        summary = arranged + " colliding value(s) arranged across " + changed + " changed chain(s).";
                        break;
                    default:
                        summary = removed + " zero segment(s) removed; " + arranged + " colliding value(s) arranged across " + changed + " changed chain(s).";
                        break;
                }
                string report = summary;
                // At most eight skip reasons are listed, so the message box stays readable; the
                // warning icon still marks that some were skipped.
                if (skipped.Count > 0) report += "\r\n\r\nSkipped:\r\n" + string.Join("\r\n", skipped.Take(8).ToArray());
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, "Dimension Cleaner", "Complete", report, skipped.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception exception) {
                message = exception.Message;
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, "Dimension Cleaner", "Action failed", exception.Message, MessageBoxIcon.Warning);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Any scope other than Preselected or WindowSelect falls through to an interactive
        /// multi-pick; cancelling a pick raises the Revit cancel exception caught in Run.
        /// </summary>
        private static IList<Dimension> Select(UIDocument uiDocument, IList<Dimension> preselected, DimensionCleanScope scope) {
            // The preselected list is returned as is, and may be empty, in which case Run cancels.
            if (scope == DimensionCleanScope.Preselected) return preselected;
            if (scope == DimensionCleanScope.WindowSelect) return uiDocument.Selection.PickElementsByRectangle(new DimensionFilter(), "Window-select dimension chains").OfType<Dimension>().ToList();
            // References whose element is not a Dimension become null and are filtered out.
            var picked = uiDocument.Selection.PickObjects(ObjectType.Element, new DimensionFilter(), "Pick dimension chains, then Finish").Select(reference => uiDocument.Document.GetElement(reference.ElementId) as Dimension);
            return picked.Where(item => item != null).ToList();
        }

        /// <summary>
        /// Rebuilds the chain without its near-zero segments and returns how many were removed.
        /// result stays the original when nothing is removed, and becomes the new dimension
        /// otherwise.
        /// </summary>
        private static int Clean(Document document, Dimension original, out Dimension result) {
            result = original;
            // Curved and equalized chains are refused, because the rebuild assumes a straight
            // chain whose segment values are independent.
            if (!(original.Curve is Line)) throw new InvalidOperationException("Only straight linear dimensions are supported.");
            if (original.AreSegmentsEqual) throw new InvalidOperationException("Equalized dimension chains are not changed.");
            int count = original.Segments.Size;
            var references = new List<Reference>();
            foreach (Reference reference in original.References) references.Add(reference);
            // A chain of n segments must have n+1 references; the rebuild depends on this to map
            // segment i onto reference i+1.
            if (references.Count != count + 1) throw new InvalidOperationException("The dimension references do not match its segments.");
            var states = new List<SegmentState>();
            var values = new List<double?>();
            for (int i = 0; i < count; i++) values.Add(original.Segments[i].Value);
            // The choice of which segments survive is delegated to ZeroSegmentPlan; this method
            // only turns its kept indices into references.
            var keptIndices = new HashSet<int>(ZeroSegmentPlan.KeptSegmentIndices(values, ZeroTolerance));
            var newReferences = new ReferenceArray();
            // The first reference is always kept, and each kept segment adds its closing
            // reference. For segments [500, 0, 300] with references r0..r3, keeping 0 and 2 gives
            // r0, r1, r3, which measures 500 and then 300.
            newReferences.Append(references[0]);
            int removed = 0;
            for (int i = 0; i < count; i++) {
                var segment = original.Segments[i];
                // A locked segment anywhere aborts the rebuild, even when no zero would be
                // removed, and it does so before any model change.
                if (segment.IsLocked) throw new InvalidOperationException("A locked dimension segment was left unchanged.");
                double value = segment.Value.HasValue ? segment.Value.Value : double.NaN;
                // Snapshots are taken only for kept segments, so their order matches the segments
                // of the new chain.
                if (!keptIndices.Contains(i)) { removed++; continue; }
                newReferences.Append(references[i + 1]);
                states.Add(Capture(segment, value));
            }
            // With nothing to remove, the original is left untouched and no element is created.
            if (removed == 0) return 0;
            if (states.Count == 0) throw new InvalidOperationException("Every segment is zero; the chain was left unchanged.");
            if (newReferences.Size < 2) throw new InvalidOperationException("Not enough references remain.");
            var view = original.View;
            // The new dimension reuses the original view and type, and a bounded line in the
            // original's position.
            var line = CreateBoundedLine(original);
            var created = document.Create.NewDimension(view, line, newReferences, original.DimensionType);
            if (created == null) throw new InvalidOperationException("Revit could not recreate the dimension chain.");
            // Regenerating makes the new segments' values and default text positions readable
            // before they are checked and overwritten.
            document.Regenerate();
            ValidateAndRestore(created, states);
            // A pinned original is unpinned before it is deleted, and the pin is moved to the
            // replacement afterwards.
            bool pinned = original.Pinned;
            if (pinned) original.Pinned = false;
            document.Delete(original.Id);
            document.Regenerate();
            // Restoring again after the delete and a second regeneration puts back any text that
            // the removal of the original moved.
            ValidateAndRestore(created, states);
            if (pinned) created.Pinned = true;
            result = created;
            return removed;
        }

        /// <summary>
        /// Runs one chain inside its own transaction group. Zero removal comes first, then clash
        /// arrangement on whatever dimension the removal produced. The group is rolled back when
        /// nothing changed, and any exception leaves it uncommitted so that disposal discards it.
        /// </summary>
        internal static void ProcessChain(Document document, Dimension original, DimensionCleanAction action, double gap, double offset, out int removed, out int arranged) {
            removed = 0; arranged = 0;
            // For RemoveZeros alone, the surviving segments' text is captured from the original
            // before it is deleted; the snapshot is needed for the second restore pass.
            var states = action == DimensionCleanAction.RemoveZeros ? original.Segments.Cast<DimensionSegment>().Where(s => !s.Value.HasValue || Math.Abs(s.Value.Value) > ZeroTolerance).Select(s => Capture(s, s.Value.HasValue ? s.Value.Value : double.NaN)).ToList() : null;
            using (var group = new TransactionGroup(document, "Clean selected dimension chain")) {
                group.Start();
                Dimension dimension = original;
                using (var transaction = new Transaction(document, "Clean dimension chain")) {
                    transaction.Start();
                    // For Both, Clean runs first and hands its new dimension to ResolveClashes
                    // through the out parameter.
                    removed = action == DimensionCleanAction.ResolveClashes ? 0 : Clean(document, original, out dimension);
                    arranged = action == DimensionCleanAction.ResolveClashes || action == DimensionCleanAction.Both ? ResolveClashes(document, dimension, gap, offset) : 0;
                    // Rolling back when nothing changed keeps an empty step out of the undo
                    // history.
                    if (removed == 0 && arranged == 0) { transaction.RollBack(); group.RollBack(); return; }
                    if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the dimension change.");
                }
                // The text is restored and validated in a separate transaction because Revit can
                // move text again when the creating transaction commits; the check after commit
                // catches moves made during the commit itself.
                if (action == DimensionCleanAction.RemoveZeros && removed > 0) {
                    using (var transaction = new Transaction(document, "Retain original dimension text positions")) {
                        transaction.Start();
                        ValidateAndRestore(dimension, states);
                        document.Regenerate();
                        ValidateTextPositions(dimension, states);
                        if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not preserve the dimension text.");
                    }
                    ValidateTextPositions(dimension, states);
                }
                // Assimilate merges this chain's steps into Run's outer group.
                if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not retain the cleaned dimension chain.");
            }
        }

        /// <summary>
        /// Throws if any captured text position now differs by more than 0.01 mm, or has become
        /// null. Distances are compared squared, so no square root is taken.
        /// </summary>
        private static void ValidateTextPositions(Dimension dimension, IList<SegmentState> states) {
            for (int i = 0; i < states.Count; i++) {
                var state = states[i];
                if (!state.HasTextPosition) continue;
                // A single remaining segment is read through the Dimension's own TextPosition, the
                // same mapping ValidateAndRestore uses.
                var actual = states.Count == 1 ? dimension.TextPosition : dimension.Segments[i].TextPosition;
                if (state.HasTextPosition && (actual == null || (actual - state.TextPosition).DotProduct(actual - state.TextPosition) > ZeroTolerance * ZeroTolerance))
                    throw new InvalidOperationException("Revit repositioned surviving text. The original chain was restored.");
            }
        }

        /// <summary>
        /// Returns a bounded copy of the dimension line. A bound line keeps its endpoints. An
        /// unbound line is clipped to the extent covered by its segments, each treated as centred
        /// on its Origin.
        /// </summary>
        internal static Line CreateBoundedLine(Dimension dimension) {
            var original = dimension.Curve as Line;
            if (original == null) throw new InvalidOperationException("Only straight linear dimensions are supported.");
            if (original.IsBound) return Line.CreateBound(original.GetEndPoint(0), original.GetEndPoint(1));
            var origin = original.Origin;
            var direction = original.Direction.Normalize();
            double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
            foreach (DimensionSegment segment in dimension.Segments) {
                double value = segment.Value.HasValue ? segment.Value.Value : double.NaN;
                if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) throw new InvalidOperationException("A dimension segment has no valid measured value.");
                // p is the segment centre along the line. For centres at 2 and 5 with values 2 and
                // 4, the extents are [1,3] and [3,7], so the line runs from origin+1 to origin+7
                // along the direction.
                double p = (segment.Origin - origin).DotProduct(direction);
                minimum = Math.Min(minimum, p - value / 2.0);
                maximum = Math.Max(maximum, p + value / 2.0);
            }
            if (double.IsInfinity(minimum) || double.IsInfinity(maximum)) throw new InvalidOperationException("The dimension has no measurable segments.");
            // The line is forced to at least 1 ft, so that zero-length extents, such as an
            // all-zero chain, still yield a valid bound line.
            maximum = Math.Max(maximum, minimum + 1.0);
            return Line.CreateBound(origin + direction.Multiply(minimum), origin + direction.Multiply(maximum));
        }

        /// <summary>
        /// Accepts only dimensions on a straight line with at least one segment.
        /// </summary>
        private sealed class DimensionFilter : ISelectionFilter {
            public bool AllowElement(Element element) {
                var dimension = element as Dimension;
                return dimension != null && dimension.Curve is Line && dimension.Segments != null && dimension.Segments.Size > 0;
            }
            /// <summary>
            /// Returning false allows only whole elements to be picked, never sub-references.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ point) { return false; }
        }

        /// <summary>
        /// Moves overlapping segment texts along the chain and pushes them off the line, then
        /// returns the number of moved texts. A chain with fewer than two segments returns 0. It
        /// throws if any text cannot move, or if a clash remains after regeneration.
        /// </summary>
        private static int ResolveClashes(Document document, Dimension dimension, double gapMillimetres, double offsetMillimetres) {
            var curve = dimension.Curve as Line;
            if (curve == null || dimension.Segments == null || dimension.Segments.Size < 2) return 0;
            if (dimension.AreSegmentsEqual) throw new InvalidOperationException("Equalized dimension chains are not rearranged.");
            var direction = curve.Direction.Normalize();
            // The normal lies in the view plane, perpendicular to the chain, and is used to
            // measure and set how far text stands off the line.
            var normal = dimension.View.ViewDirection.CrossProduct(direction).Normalize();
            // The gap and offset are given as millimetres on paper; dividing by 304.8 gives feet,
            // and multiplying by the view scale gives model distance. For 2 mm at 1:50 this is
            // 2/304.8*50, about 0.33 ft.
            double gap = gapMillimetres / 304.8 * dimension.View.Scale;
            double offset = offsetMillimetres / 304.8 * dimension.View.Scale;
            // The type's text size is a paper height, so it is scaled the same way to match
            // model-space widths.
            double height = TextHeight(dimension) * dimension.View.Scale;
            double widthFactor = WidthFactor(dimension);
            string fontName = FontName(dimension);
            var items = new List<TextItem>();
            for (int i = 0; i < dimension.Segments.Size; i++) {
                var segment = dimension.Segments[i];
                if (!segment.IsTextPositionAdjustable()) throw new InvalidOperationException("This dimension style does not allow text movement.");
                var p = segment.TextPosition;
                if (p == null) throw new InvalidOperationException("A segment has no adjustable text position.");
                double width = TextWidth(segment, fontName, height, widthFactor), halfWidth = width / 2.0;
                double center = p.DotProduct(direction);
                items.Add(new TextItem { Segment = segment, Position = p, Origin = segment.Origin, Center = center, HalfWidth = halfWidth, Height = height, Minimum = center - halfWidth, Maximum = center + halfWidth });
            }
            // Items are sorted by text centre along the chain; the planner's Index refers to this
            // sorted order, not to the segment order.
            items = items.OrderBy(item => item.Center).ToList();
            var targets = TextClashPlanner.Plan(items.Select((item, index) => new ClashTextInput {
                Index = index,
                Origin = item.Origin.DotProduct(direction),
                Center = item.Center,
                HalfWidth = item.HalfWidth
            }).ToList(), gap);
            foreach (var move in targets) {
                var item = items[move.Index];
                // This is the signed distance from the text to the segment origin across the
                // chain. Its sign keeps the text on the side where it already sits.
                double currentPerpendicular = (item.Position - item.Origin).DotProduct(normal);
                double sign = currentPerpendicular < 0 ? -1.0 : 1.0;
                // Text is lifted to at least offset plus half its height. With current 0.1, offset
                // 0.25 and height 0.1, the level becomes 0.3.
                double level = sign * Math.Max(Math.Abs(currentPerpendicular), offset + item.Height / 2.0);
                // The target shifts along the chain to the planned centre and across it by the
                // change in level, in one move.
                var target = item.Position + direction.Multiply(move.TargetCenter - item.Center) + normal.Multiply(level - currentPerpendicular);
                item.Segment.TextPosition = target;
            }
            // After regeneration the planner is run again on the positions Revit actually kept;
            // any planned move it still returns counts as an unresolved clash, and the calling
            // transaction is discarded.
            document.Regenerate();
            var remaining = TextClashPlanner.Plan(items.Select((item, index) => new ClashTextInput {
                Index = index,
                Origin = item.Origin.DotProduct(direction),
                Center = item.Segment.TextPosition.DotProduct(direction),
                HalfWidth = item.HalfWidth
            }).ToList(), gap);
            if (remaining.Count > 0) throw new InvalidOperationException("Revit did not retain a clear text layout; the chain was unchanged.");
            return targets.Count;
        }

        /// <summary>
        /// Returns whichever of the main line (prefix, override or formatted value, suffix), the
        /// above text or the below text is longest, since that line sets the label width.
        /// </summary>
        private static string SegmentText(DimensionSegment segment) {
            string override_ = string.IsNullOrEmpty(segment.ValueOverride) ? segment.ValueString : segment.ValueOverride;
            string normal = (segment.Prefix ?? string.Empty) + (override_ ?? string.Empty) + (segment.Suffix ?? string.Empty);
            return new[] { normal, segment.Above ?? string.Empty, segment.Below ?? string.Empty }.OrderByDescending(text => text.Length).First();
        }

        /// <summary>
        /// Estimates text width in model units: the width-to-height ratio measured in a 12 pt font
        /// is scaled to the model text height and the width factor. For a 60×20 measurement, height
        /// 0.5 and factor 1, the width is 1.5.
        /// </summary>
        private static double TextWidth(DimensionSegment segment, string fontName, double height, double widthFactor) {
            string text = SegmentText(segment);
            // Empty text is measured as "0", so every segment still gets a nonzero width.
            if (string.IsNullOrEmpty(text)) text = "0";
            try {
                using (var font = new System.Drawing.Font(fontName, 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point)) {
                    var size = System.Windows.Forms.TextRenderer.MeasureText(text, font, new System.Drawing.Size(int.MaxValue, int.MaxValue), System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.SingleLine);
                    // The ratio has a floor of 1, so a label is never estimated narrower than its
                    // height.
                    double aspect = Math.Max(1.0, size.Width / Math.Max(1.0, (double)size.Height));
                    return height * aspect * widthFactor;
                }
            }
            catch {
                // If font creation or measuring throws, about 0.62 text heights per character are
                // assumed instead.
                return height * Math.Max(1.0, text.Length * 0.62) * widthFactor;
            }
        }

        /// <summary>
        /// Reads the type's text size in feet; without it, 0.1/12 ft, one tenth of an inch, is
        /// used.
        /// </summary>
        private static double TextHeight(Dimension dimension) {
            var parameter = dimension.DimensionType.get_Parameter(BuiltInParameter.TEXT_SIZE);
            return parameter != null && parameter.HasValue ? parameter.AsDouble() : 0.1 / 12.0;
        }

        /// <summary>
        /// A missing, zero or negative width scale falls back to 1.
        /// </summary>
        private static double WidthFactor(Dimension dimension) {
            var parameter = dimension.DimensionType.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
            double value = parameter != null && parameter.HasValue ? parameter.AsDouble() : 1.0;
            return value > 0 ? value : 1.0;
        }

        /// <summary>
        /// A missing or blank font name falls back to Arial for measuring.
        /// </summary>
        private static string FontName(Dimension dimension) {
            var parameter = dimension.DimensionType.get_Parameter(BuiltInParameter.TEXT_FONT);
            string name = parameter != null ? parameter.AsString() : null;
            return string.IsNullOrWhiteSpace(name) ? "Arial" : name;
        }

        /// <summary>
        /// Snapshots a segment's text fields, value, text position and leader end. Reading
        /// positions can throw for some styles; those errors are swallowed and leave the matching
        /// Has flag false, so Restore skips that position.
        /// </summary>
        private static SegmentState Capture(DimensionSegment segment, double value) {
            var state = new SegmentState {
                Above = segment.Above,
                Below = segment.Below,
                Prefix = segment.Prefix,
                Suffix = segment.Suffix,
                ValueOverride = segment.ValueOverride,
                Value = value
            };
            try {
                if (segment.IsTextPositionAdjustable()) {
                    state.TextPosition = segment.TextPosition;
                    state.HasTextPosition = state.TextPosition != null;
                }
            }
            catch { }
            try { state.LeaderEndPosition = segment.LeaderEndPosition; state.HasLeaderPosition = state.LeaderEndPosition != null; } catch { }
            return state;
        }

        /// <summary>
        /// Text snapshot of one segment. Value is the measured length that ValidateAndRestore
        /// compares against, and the Has flags record whether each position was readable.
        /// </summary>
        private sealed class SegmentState {
            internal string Above;
            internal string Below;
            internal string Prefix;
            internal string Suffix;
            internal string ValueOverride;
            internal XYZ TextPosition;
            internal XYZ LeaderEndPosition;
            internal bool HasTextPosition;
            internal bool HasLeaderPosition;
            internal double Value;
        }

        /// <summary>
        /// Working record for clash arrangement. Center and HalfWidth are measured along the chain
        /// direction, and Position and Origin are the model points used to build the target.
        /// </summary>
        private sealed class TextItem {
            internal DimensionSegment Segment;
            internal XYZ Position;
            internal XYZ Origin;
            internal double Center;
            internal double HalfWidth;
            internal double Height;
            internal double Minimum;
            internal double Maximum;
        }

        /// <summary>
        /// Checks that each new segment measures what its snapshot recorded, within 0.01 mm, and
        /// reapplies the snapshot. It throws on the first mismatch, leaving rollback to the
        /// enclosing transaction.
        /// </summary>
        private static void ValidateAndRestore(Dimension dimension, IList<SegmentState> states) {
            // A chain reduced to one value is read and restored through the Dimension itself, not
            // through Segments.
            if (states.Count == 1) {
                double actualValue = dimension.Value.HasValue ? dimension.Value.Value : double.NaN;
                if (double.IsNaN(actualValue) || Math.Abs(actualValue - states[0].Value) > ZeroTolerance) throw new InvalidOperationException("The recreated dimension did not preserve its measured value.");
                Restore(dimension, states[0]);
                return;
            }
            // The segment count must match the snapshot count exactly, because states are matched
            // to segments by index.
            if (dimension.Segments == null || dimension.Segments.Size != states.Count) throw new InvalidOperationException("The recreated chain has an unexpected segment count.");
            for (int i = 0; i < states.Count; i++) {
                var segment = dimension.Segments[i];
                double actualValue = segment.Value.HasValue ? segment.Value.Value : double.NaN;
                if (double.IsNaN(actualValue) || Math.Abs(actualValue - states[i].Value) > ZeroTolerance) throw new InvalidOperationException("The recreated chain did not preserve all measured values.");
                Restore(segment, states[i]);
            }
        }

        /// <summary>
        /// Writes the snapshot back onto a single-value dimension. A failure to set the leader end
        /// is ignored, while a failure to set the text position propagates.
        /// </summary>
        private static void Restore(Dimension target, SegmentState state) {
            target.Above = state.Above;
            target.Below = state.Below;
            target.Prefix = state.Prefix;
            target.Suffix = state.Suffix;
            target.ValueOverride = state.ValueOverride;
            try { if (state.HasLeaderPosition) target.LeaderEndPosition = state.LeaderEndPosition; } catch { }
            if (state.HasTextPosition) target.TextPosition = state.TextPosition;
        }

        /// <summary>
        /// The segment counterpart of the Dimension overload, with the same order and the same
        /// handling of failures.
        /// </summary>
        private static void Restore(DimensionSegment target, SegmentState state) {
            target.Above = state.Above;
            target.Below = state.Below;
            target.Prefix = state.Prefix;
            target.Suffix = state.Suffix;
            target.ValueOverride = state.ValueOverride;
            try { if (state.HasLeaderPosition) target.LeaderEndPosition = state.LeaderEndPosition; } catch { }
            if (state.HasTextPosition) target.TextPosition = state.TextPosition;
        }
    }
}
