/*
 * Spreads leader-carrying tags, text notes and spatial tags in a 2D view or sheet into a vertical
 * stack. Only the heads and the leader elbows move; captured free leader ends are written back.
 * SpacingSession records each annotation's head origin and leader geometry. It then measures each
 * head with its leaders removed, inside a transaction that is rolled back, and orders the heads
 * from top to bottom. Preview turns the sheet gap into model distance, gets one offset per head
 * from SpacingPlan, moves every head and elbow along the view's up direction in a committed
 * transaction, and checks where Revit placed them. SpacingWindow runs preview and apply and hands
 * selection requests back to its caller, SpacingPreferences keeps the gap between runs, and
 * EligibleAnnotationFilter reuses the same eligibility test while picking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;
using ZalnetraUi = Rocks.ArrayFamilyByPath.ZalnetraUi;
using View = Autodesk.Revit.DB.View;
using Form = System.Windows.Forms.Form;

namespace Zalnetra.LeaderSpacing
{
    /// <summary>
    /// One captured leader. Reference is set only on the per-reference tag path, and MoveTag uses
    /// it to choose its write path. End stays null for tag leaders whose end condition is not Free,
    /// so those ends are never written back.
    /// </summary>
    internal sealed class LeaderPoint
    {
        internal Reference Reference;
        internal XYZ End;
        internal XYZ Elbow;
    }

    /// <summary>
    /// Captured state of one annotation. Origin is the head position before any move, and every
    /// preview offsets from it. Top and Bottom are projections onto the view's up direction, filled
    /// in by MeasureHeads. When neither IsText nor IsSpatial is set, the element is an
    /// IndependentTag.
    /// </summary>
    internal sealed class Head
    {
        internal ElementId Id;
        internal XYZ Origin;
        internal double Top;
        internal double Bottom;
        internal bool IsText;
        internal bool IsSpatial;
        internal readonly List<LeaderPoint> Leaders = new List<LeaderPoint>();
    }

    internal sealed class SpacingSession
    {
        private readonly UIDocument ui;
        private readonly Document document;
        private readonly View view;
        private readonly XYZ up;
        /// <summary>
        /// After construction this list is ordered by descending Top, and index i here matches
        /// offsets[i] in Preview.
        /// </summary>
        private readonly List<Head> heads = new List<Head>();

        internal int Count { get { return heads.Count; } }
        internal string ViewName { get { return view.Name; } }

        internal SpacingSession(UIDocument uiDocument, IEnumerable<ElementId> selectedIds)
        {
            ui = uiDocument;
            document = ui.Document;
            // The session starts its own transactions, so it refuses a read-only document or one
            // that already has an open transaction.
            if (document.IsReadOnly || document.IsModifiable)
                throw new InvalidOperationException("Finish the current edit operation before arranging leaders.");
            List<ElementId> selectedElements = selectedIds.ToList();
            if (selectedElements.Count < 2)
                throw new InvalidOperationException("Select at least two leader tags or text notes.");
            view = ui.ActiveGraphicalView;
            if (view == null || view is View3D)
                throw new InvalidOperationException("Open the source 2D view or sheet and select its annotations.");
            // Normalised so that dot products with it give distances in feet along the view's
            // vertical.
            up = view.UpDirection.Normalize();
            foreach (ElementId id in selectedElements)
            {
                Head head;
                // One ineligible element aborts the whole session before anything in the document
                // is touched.
                if (!TryCreateHead(document.GetElement(id), view, out head))
                    throw new InvalidOperationException("A selected annotation is no longer eligible: " + id + ". Nothing changed.");
                heads.Add(head);
            }
            // Must run before the sort, because the sort compares the Top values it fills in.
            MeasureHeads();
            // Highest head first; equal tops fall back to the id string so the order is
            // repeatable. The comparison is textual, so ids 1000 and 999 order as "1000" before
            // "999".
            heads.Sort(delegate(Head a, Head b) {
                int by = b.Top.CompareTo(a.Top);
                return by == 0 ? a.Id.ToString().CompareTo(b.Id.ToString()) : by;
            });
        }

        /// <summary>
        /// Shared by the constructor and the pick filter. It rejects null, pinned elements and
        /// elements not owned by the given view. Any exception thrown while capturing leaders, such
        /// as a missing or straight leader, becomes false rather than propagating.
        /// </summary>
        internal static bool TryCreateHead(Element element, View activeView, out Head head)
        {
            head = null;
            if (element == null || activeView == null || element.Pinned || !element.OwnerViewId.Equals(activeView.Id)) return false;
            IndependentTag tag = element as IndependentTag;
            TextNote note = element as TextNote;
            SpatialElementTag spatial = element as SpatialElementTag;
            if (tag == null && note == null && spatial == null) return false;
            try
            {
                // Text notes are placed by Coord; both tag kinds are placed by TagHeadPosition.
                Head captured = new Head {
                    Id = element.Id,
                    IsText = note != null,
                    IsSpatial = spatial != null,
                    Origin = note != null ? note.Coord : (spatial != null ? spatial.TagHeadPosition : tag.TagHeadPosition)
                };
                if (tag != null) CaptureTag(tag, captured);
                else if (note != null) CaptureText(note, captured);
                else CaptureSpatial(spatial, captured);
                head = captured;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first public method with a matching name and argument count, ignoring
        /// parameter types. Members that may be absent can therefore be called without a
        /// compile-time reference. An inner exception is rethrown so callers see Revit's own
        /// message.
        /// </summary>
        private static object Call(object target, string method, params object[] arguments)
        {
            MethodInfo candidate = target.GetType().GetMethods().FirstOrDefault(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            if (candidate == null) throw new InvalidOperationException("This Revit version cannot preserve this leader's geometry.");
            try { return candidate.Invoke(target, arguments); }
            catch (TargetInvocationException failure) { throw failure.InnerException ?? failure; }
        }

        private static void CaptureTag(IndependentTag tag, Head head)
        {
            if (!tag.HasLeader) throw new InvalidOperationException("A selected tag has no leader: " + tag.Id + ". Nothing changed.");
            // The presence of the parameterless GetTaggedReferences decides between the
            // per-reference leader API and the single-leader properties below.
            MethodInfo tagged = tag.GetType().GetMethod("GetTaggedReferences", Type.EmptyTypes);
            if (tagged != null)
            {
                IEnumerable references = Call(tag, "GetTaggedReferences") as IEnumerable;
                if (references == null) throw new InvalidOperationException("Tag references are unavailable: " + tag.Id);
                foreach (Reference reference in references)
                {
                    MethodInfo visible = tag.GetType().GetMethod("IsLeaderVisible", new[] { typeof(Reference) });
                    // Hidden leaders are skipped; if IsLeaderVisible is not available, every
                    // reference is kept.
                    if (visible != null && !(bool)Call(tag, "IsLeaderVisible", reference)) continue;
                    // The elbow is moved with the head, so a leader without one makes the tag
                    // ineligible through TryCreateHead's catch.
                    if (!(bool)Call(tag, "HasLeaderElbow", reference)) throw new InvalidOperationException("A selected tag has a straight leader: " + tag.Id + ". Nothing changed.");
                    LeaderPoint point = new LeaderPoint { Reference = reference, Elbow = (XYZ)Call(tag, "GetLeaderElbow", reference) };
                    // Only free ends are recorded; an attached end belongs to the tagged element
                    // and is left alone.
                    if (tag.LeaderEndCondition == LeaderEndCondition.Free) point.End = (XYZ)Call(tag, "GetLeaderEnd", reference);
                    head.Leaders.Add(point);
                }
            }
            else
            {
                // Single-leader path: Reference stays null, which MoveTag later reads as the
                // signal to use these properties again.
                PropertyInfo property = tag.GetType().GetProperty("LeaderElbow");
                if (property == null) throw new InvalidOperationException("This Revit version cannot read the tag elbow.");
                LeaderPoint point = new LeaderPoint { Elbow = (XYZ)property.GetValue(tag, null) };
                if (tag.LeaderEndCondition == LeaderEndCondition.Free) point.End = (XYZ)tag.GetType().GetProperty("LeaderEnd").GetValue(tag, null);
                head.Leaders.Add(point);
            }
            // Reached when every tagged reference had a hidden leader.
            if (head.Leaders.Count == 0) throw new InvalidOperationException("A selected tag has no visible leader: " + tag.Id + ". Nothing changed.");
        }

        private static void CaptureText(TextNote note, Head head)
        {
            if (note.LeaderCount == 0) throw new InvalidOperationException("A selected text note has no leader: " + note.Id + ". Nothing changed.");
            foreach (Leader leader in note.GetLeaders())
            {
                // Every leader must be writable and kinked, because MoveText rewrites both its end
                // and its elbow.
                if (leader.IsReadOnly || leader.LeaderShape != LeaderShape.Kinked)
                    throw new InvalidOperationException("A selected text note has a non-kinked leader: " + note.Id + ". Nothing changed.");
                head.Leaders.Add(new LeaderPoint { End = leader.End, Elbow = leader.Elbow });
            }
        }

        private static void CaptureSpatial(SpatialElementTag tag, Head head)
        {
            if (!tag.HasLeader) throw new InvalidOperationException("A selected spatial tag has no leader: " + tag.Id + ". Nothing changed.");
            // A spatial tag has one leader, and its end is always captured and restored by
            // MoveSpatial.
            head.Leaders.Add(new LeaderPoint { End = tag.LeaderEnd, Elbow = tag.LeaderElbow });
        }

        /// <summary>
        /// Strips all leaders so each bounding box covers only the head text, then reads the boxes.
        /// The transaction is never committed; the finally rolls it back, which restores the
        /// leaders.
        /// </summary>
        private void MeasureHeads()
        {
            using (Transaction probe = new Transaction(document, "ZENTANOR - measure annotation heads"))
            {
                if (probe.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not measure the selected annotations.");
                try
                {
                    foreach (Head head in heads)
                    {
                        Element element = document.GetElement(head.Id);
                        // Removing text note leaders is acceptable only because of the rollback;
                        // the Head already holds their geometry.
                        if (head.IsText) ((TextNote)element).RemoveLeaders();
                        else if (head.IsSpatial) ((SpatialElementTag)element).HasLeader = false;
                        else ((IndependentTag)element).HasLeader = false;
                    }
                    // Without regeneration the bounding boxes would still include the leaders just
                    // hidden.
                    document.Regenerate();
                    foreach (Head head in heads)
                    {
                        BoundingBoxXYZ box = document.GetElement(head.Id).get_BoundingBox(view);
                        if (box == null) throw new InvalidOperationException("Cannot measure annotation text: " + head.Id);
                        double top = double.NegativeInfinity, bottom = double.PositiveInfinity;
                        // All eight corners are projected because the box transform may rotate the
                        // box relative to the view. For example, box min (0,0,0) and max (2,1,0)
                        // under identity with up (0,1,0) give Top 1 and Bottom 0.
                        foreach (double x in new[] { box.Min.X, box.Max.X })
                            foreach (double y in new[] { box.Min.Y, box.Max.Y })
                                foreach (double z in new[] { box.Min.Z, box.Max.Z })
                                {
                                    double vertical = box.Transform.OfPoint(new XYZ(x, y, z)).DotProduct(up);
                                    top = Math.Max(top, vertical);
                                    bottom = Math.Min(bottom, vertical);
                                }
                        // A flat or empty projection would leave the spacing with no height to
                        // stack.
                        if (top <= bottom) throw new InvalidOperationException("Annotation text has no measurable height: " + head.Id);
                        head.Top = top; head.Bottom = bottom;
                    }
                }
                finally
                {
                    if (probe.GetStatus() == TransactionStatus.Started) probe.RollBack();
                }
            }
        }

        /// <summary>
        /// Positions are recomputed from the captured Origin and Elbow, not the current ones, so
        /// repeated previews replace each other instead of adding up. The head is written first,
        /// then each captured free end, then the shifted elbow.
        /// </summary>
        private static void MoveTag(IndependentTag tag, Head head, XYZ offset)
        {
            tag.TagHeadPosition = head.Origin.Add(offset);
            // All points of one head come from the same capture path, so the first point's
            // Reference decides the path for all of them.
            if (head.Leaders[0].Reference != null)
            {
                foreach (LeaderPoint point in head.Leaders)
                {
                    if (point.End != null) Call(tag, "SetLeaderEnd", point.Reference, point.End);
                    Call(tag, "SetLeaderElbow", point.Reference, point.Elbow.Add(offset));
                }
            }
            else
            {
                if (head.Leaders[0].End != null) tag.GetType().GetProperty("LeaderEnd").SetValue(tag, head.Leaders[0].End, null);
                tag.GetType().GetProperty("LeaderElbow").SetValue(tag, head.Leaders[0].Elbow.Add(offset), null);
            }
        }

        private static void MoveText(TextNote note, Head head, XYZ offset)
        {
            note.Coord = head.Origin.Add(offset);
            IList<Leader> leaders = note.GetLeaders();
            // Leaders are matched by index, so a differing count would pair the wrong geometry.
            if (leaders.Count != head.Leaders.Count) throw new InvalidOperationException("The text note leader count changed during preview.");
            for (int i = 0; i < leaders.Count; i++)
            {
                leaders[i].End = head.Leaders[i].End;
                leaders[i].Elbow = head.Leaders[i].Elbow.Add(offset);
            }
        }

        private static void MoveSpatial(SpatialElementTag tag, Head head, XYZ offset)
        {
            tag.TagHeadPosition = head.Origin.Add(offset);
            tag.LeaderEnd = head.Leaders[0].End;
            tag.LeaderElbow = head.Leaders[0].Elbow.Add(offset);
        }

        /// <summary>
        /// Each call is its own committed transaction. A failed placement check rolls back only
        /// that call, leaving any earlier preview in place.
        /// </summary>
        internal void Preview(decimal gapMillimetres)
        {
            // Converts sheet millimetres to model feet: multiply by the view scale and divide by
            // 304.8 mm per foot. For example, 2 mm at scale 100 gives 200 / 304.8 ≈ 0.656 ft.
            // Max(1, …) keeps a non-positive scale from zeroing or flipping the gap.
            double gapFeet = (double)gapMillimetres * Math.Max(1, view.Scale) / 304.8;
            double[] offsets = SpacingPlan.Offsets(heads.Select(h => h.Top).ToList(), heads.Select(h => h.Bottom).ToList(), gapFeet);
            using (Transaction preview = new Transaction(document, "ZENTANOR - preview leader spacing"))
            {
                if (preview.Start() != TransactionStatus.Started) throw new InvalidOperationException("Could not start spacing preview.");
                try
                {
                    for (int i = 0; i < heads.Count; i++)
                    {
                        Head head = heads[i];
                        // Offsets are signed distances along up, applied to heads in their sorted
                        // order.
                        XYZ offset = up.Multiply(offsets[i]);
                        Element element = document.GetElement(head.Id);
                        if (head.IsText) MoveText((TextNote)element, head, offset);
                        else if (head.IsSpatial) MoveSpatial((SpatialElementTag)element, head, offset);
                        else MoveTag((IndependentTag)element, head, offset);
                    }
                    document.Regenerate();
                    XYZ right = view.RightDirection.Normalize();
                    // Allows 0.05 mm on the sheet, scaled the same way; at scale 100 that is about
                    // 0.0164 ft.
                    double tolerance = 0.05 * Math.Max(1, view.Scale) / 304.8;
                    for (int i = 0; i < heads.Count; i++)
                    {
                        Head head = heads[i];
                        Element element = document.GetElement(head.Id);
                        XYZ actual = head.IsText ? ((TextNote)element).Coord : (head.IsSpatial ? ((SpatialElementTag)element).TagHeadPosition : ((IndependentTag)element).TagHeadPosition);
                        XYZ travel = actual.Subtract(head.Origin);
                        // A head must show no sideways drift and must have moved exactly its
                        // planned vertical distance. Otherwise the throw leaves the transaction
                        // started and the finally rolls it back.
                        if (Math.Abs(travel.DotProduct(right)) > tolerance || Math.Abs(travel.DotProduct(up) - offsets[i]) > tolerance)
                            throw new InvalidOperationException("Revit shifted an annotation outside the vertical plan: " + head.Id);
                    }
                    if (preview.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the spacing preview.");
                }
                finally
                {
                    if (preview.GetStatus() == TransactionStatus.Started) preview.RollBack();
                }
            }
            // The committed changes are redrawn so the user sees the preview while the window
            // stays open.
            ui.RefreshActiveView();
        }
    }

    internal static class SpacingPreferences
    {
        /// <summary>
        /// A per-user file under the roaming application data folder.
        /// </summary>
        private static string PathName
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "LeaderSpacing", "settings.xml"); }
        }

        internal static decimal LoadGap()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(PathName);
                decimal gap;
                // Accepts only invariant-culture values from 0 to 100, the same range as the
                // window's NumericUpDown. Anything else falls through to the default.
                if (doc.DocumentElement != null && decimal.TryParse(doc.DocumentElement.GetAttribute("gapMillimetres"), NumberStyles.Number, CultureInfo.InvariantCulture, out gap) && gap >= 0m && gap <= 100m)
                    return gap;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (XmlException) { }
            // A missing file (FileNotFoundException is an IOException), unreadable XML or an
            // out-of-range value all yield 0.
            return 0m;
        }

        internal static void SaveGap(decimal value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("leaderSpacing");
                root.SetAttribute("gapMillimetres", value.ToString(CultureInfo.InvariantCulture));
                doc.AppendChild(root);
                // Writing a temporary file first and then replacing or moving it means a failed
                // save leaves the previous settings file whole. Save errors are swallowed, so
                // losing the preference never blocks the tool.
                string temp = PathName + ".tmp";
                doc.Save(temp);
                if (File.Exists(PathName)) File.Replace(temp, PathName, null); else File.Move(temp, PathName);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Used while picking so that only annotations the session would accept can be selected.
    /// </summary>
    internal sealed class EligibleAnnotationFilter : ISelectionFilter
    {
        private readonly View view;
        internal EligibleAnnotationFilter(View sourceView) { view = sourceView; }
        /// <summary>
        /// Runs the full leader capture for each candidate and discards the result.
        /// </summary>
        public bool AllowElement(Element element) { Head ignored; return SpacingSession.TryCreateHead(element, view, out ignored); }
        /// <summary>
        /// Only whole elements are selectable, never sub-element references.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) { return false; }
    }

    /// <summary>
    /// The caller reads the outcome from Applied, from Request (a selection button was pressed) and
    /// from GapValue. A null session means there is no usable selection, so the gap box, Preview
    /// and Apply are disabled.
    /// </summary>
    internal sealed class SpacingWindow : Form
    {
        private readonly SpacingSession session;
        private readonly NumericUpDown gap = new NumericUpDown { DecimalPlaces = 2, Increment = 0.25m, Minimum = 0m, Maximum = 100m, Dock = DockStyle.Fill };
        /// <summary>
        /// Gap value of the last preview that committed, so Apply does not redo an identical
        /// preview.
        /// </summary>
        private decimal? previewed;
        internal bool Applied { get; private set; }
        internal SelectionRequest Request { get; private set; }
        internal decimal GapValue { get { return gap.Value; } }

        internal SpacingWindow(SpacingSession source, int selectedCount, string viewName, decimal savedGap)
        {
            // Assigning a value outside 0–100 would throw from NumericUpDown; LoadGap only returns
            // values in that range.
            session = source; gap.Value = savedGap;
            ClientSize = new System.Drawing.Size(620, 274); StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Leader Spacing | v0.01.4");
            TableLayoutPanel grid = new TableLayoutPanel { Left = 24, Top = 12, Width = ClientSize.Width - 48, Height = ClientSize.Height - 48 - 36, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ColumnCount = 4, RowCount = 4, Margin = Padding.Empty };
            for (int column = 0; column < 4; column++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Without a session, the status explains why no spacing is possible, using the count
            // passed in.
            Label status = new Label { Text = (session == null ? (selectedCount == 0 ? "Select at least two eligible annotations" : selectedCount + " selected; at least two needed") : session.Count + " selected") + "  |  " + viewName, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true };
            grid.Controls.Add(status, 0, 0); grid.SetColumnSpan(status, 4);
            AddSelectionButton(grid, "Use selection", SelectionRequest.Current, 0);
            AddSelectionButton(grid, "Pick items", SelectionRequest.Pick, 1);
            AddSelectionButton(grid, "Window select", SelectionRequest.Rectangle, 2);
            AddSelectionButton(grid, "All in view", SelectionRequest.AllInView, 3);
            grid.Controls.Add(new Label { Text = "Clear gap (mm on sheet)", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 2);
            grid.SetColumnSpan(grid.GetControlFromPosition(0, 2), 2);
            grid.Controls.Add(gap, 2, 2); grid.SetColumnSpan(gap, 2);
            Button preview = new Button { Text = "Preview", Dock = DockStyle.Fill }; Button apply = new Button { Text = "Apply", Dock = DockStyle.Fill }; Button close = new Button { Text = "Cancel", Dock = DockStyle.Fill };
            preview.Enabled = apply.Enabled = session != null;
            gap.Enabled = session != null;
            grid.Controls.Add(preview, 0, 3); grid.SetColumnSpan(preview, 2); grid.Controls.Add(apply, 2, 3); grid.Controls.Add(close, 3, 3);
            Controls.Add(grid); grid.BringToFront();
            ZalnetraUi.ApplyFonts(this);
            // Captured before the footer is added, so the grid height is set against the
            // pre-footer client height.
            int reservedFooter = ClientSize.Height;
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Leader Spacing", "0.01.4", new[] {
                new ToolRelease("0.01.4", new DateTime(2026, 9, 22), new[] { "Launch with no eligible selection to pick leader annotations immediately.", "Launch with selected annotations to use that selection automatically." }),
                new ToolRelease("0.01.3", new DateTime(2026, 9, 22), new[] { "Preselect, filtered pick, window select, or gather eligible annotations in this view.", "Zero touches measured head bounds; larger values add the chosen clear gap." }) }));
            grid.Height = reservedFooter - 48 - 36;
            MinimumSize = new System.Drawing.Size(620, 360);
            preview.Click += delegate { TryPreview(); };
            // Apply closes only if the current value has been previewed successfully, either now
            // or in an earlier click. After a failure the window stays open with the error report.
            apply.Click += delegate { if (TryPreview()) { Applied = true; DialogResult = DialogResult.OK; Close(); } };
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // The gap is saved on every way of closing, including the selection buttons and
            // Cancel.
            CancelButton = close; FormClosed += delegate { SpacingPreferences.SaveGap(gap.Value); };
        }

        private void AddSelectionButton(TableLayoutPanel grid, string caption, SelectionRequest request, int column)
        {
            Button choose = new Button { Text = caption, Dock = DockStyle.Fill };
            // Closes without setting Applied, so the caller can tell a selection request apart
            // from Apply.
            choose.Click += delegate { Request = request; Close(); };
            grid.Controls.Add(choose, column, 1);
        }

        private bool TryPreview()
        {
            if (session == null) return false;
            // The same value was already committed by the last preview, so the document already
            // shows it.
            if (previewed == gap.Value && previewed.HasValue) return true;
            // On failure previewed is left unchanged, and the document keeps whatever the last
            // successful preview committed.
            try { session.Preview(gap.Value); previewed = gap.Value; return true; }
            catch (Exception fault) { ZalnetraUi.ShowReport(this, "Leader Spacing", "Preview not applied", fault.Message); return false; }
        }
    }
}
