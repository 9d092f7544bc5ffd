/*
 * Runs a plane-alignment inspection inside Revit. A loop in the entry method shows a settings
 * dialog and carries out the one action the user clicked: reselect targets, pick a reference,
 * validate geometry or analyse. It then reopens the dialog with updated counts until the user
 * closes it or an analysis starts. On close, the dialog writes its mode, tolerance and flip
 * choices into a shared settings object and saves them to an XML file under the user's
 * application-data folder, so later rounds and the analysis see the latest values. Analysis
 * converts the millimetre tolerance to feet, passes each target's extracted geometry to the
 * face-classification contract and hands the collected results to an inspection view session.
 * Small vector, line and plane types at the end carry the geometry used for signed distances.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>
    /// Static entry point; all state for a run lives in the locals of Execute.
    /// </summary>
    public static class PlaneAlignmentEntry
    {
        /// <summary>
        /// Accepts an untyped application object and stops with a report unless it is a
        /// UIApplication with an open document. Targets start from the current selection and the
        /// reference starts empty. Both are declared outside the loop, so they carry over from one
        /// dialog round to the next.
        /// </summary>
        public static void Execute(object application)
        {
            UIApplication revit = application as UIApplication;
            if (revit == null || revit.ActiveUIDocument == null)
            {
                ZalnetraUi.ShowReport(null, "Plane Alignment Check", "No active project", "Open a Revit project before running this inspection tool.");
                return;
            }
            UIDocument ui = revit.ActiveUIDocument;
            // Family documents are refused before any selection is read.
            if (ui.Document.IsFamilyDocument)
            {
                ZalnetraUi.ShowReport(null, "Plane Alignment Check", "Project required", "This inspection candidate currently supports project documents only.");
                return;
            }

            List<TargetReference> targets = TargetSelection.FromCurrent(ui);
            PlaneReference reference = null;
            PlaneAlignmentSettings settings = PlaneAlignmentSettings.Load();
            // Each pass shows a fresh dialog. The loop ends when the dialog closes with no
            // request, or right after an analysis has been started.
            while (true)
            {
                TargetSelectionRequest targetRequest;
                ReferenceRequest referenceRequest;
                bool validate, analyse;
                // The window shows the current target count and reference description. Its
                // FormClosed handler writes the user's choices into this same settings object, so
                // the values read below for analysis are the ones just confirmed.
                using (PlaneAlignmentWindow window = new PlaneAlignmentWindow(targets.Count, reference == null ? null : reference.Description, settings))
                {
                    window.ShowDialog();
                    targetRequest = window.SelectionRequest;
                    referenceRequest = window.ReferenceRequest;
                    validate = window.ValidationRequested;
                    analyse = window.AnalysisRequested;
                }
                // The Close button, Escape (the form's CancelButton) and the title-bar close all
                // leave every request unset, which ends the tool.
                if (targetRequest == TargetSelectionRequest.None && referenceRequest == ReferenceRequest.None && !validate && !analyse) return;
                try
                {
                    if (targetRequest != TargetSelectionRequest.None)
                    {
                        List<TargetReference> selected = Select(ui, targetRequest);
                        // An empty pick keeps the previous targets instead of clearing them.
                        if (selected.Count > 0) targets = selected;
                    }
                    // A new pick replaces any earlier reference.
                    if (referenceRequest != ReferenceRequest.None) reference = PickReference(ui, referenceRequest);
                    if (validate) ShowValidation(targets);
                    if (analyse)
                    {
                        // The Analyse button is already disabled in these cases; if they are hit
                        // anyway, the message reaches the user through the general catch below,
                        // and the dialog is shown again.
                        if (targets.Count == 0) throw new InvalidOperationException("Select at least one processable model element.");
                        if (reference == null) throw new InvalidOperationException("Define a reference plane before analysing.");
                        // The flip setting is applied through WithInspectionSide at call time; the
                        // reference variable itself is not reassigned, so later rounds start from
                        // the same stored reference.
                        RunInspection(revit, targets, reference.WithInspectionSide(settings.FlipInspectionSide), settings);
                        break;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Any other failure is shown as a report, and the loop shows the dialog again.
                    // Revit's cancellation exception, raised when a pick is abandoned, is
                    // swallowed by the catch above so the dialog simply reopens.
                    ZalnetraUi.ShowReport(null, "Plane Alignment Check", "Nothing changed", ex.Message);
                }
            }
        }

        /// <summary>
        /// Maps the request to a selection routine. Pick, and any value not listed, falls through
        /// to PickHost.
        /// </summary>
        private static List<TargetReference> Select(UIDocument ui, TargetSelectionRequest request)
        {
            if (request == TargetSelectionRequest.Current) return TargetSelection.FromCurrent(ui);
            if (request == TargetSelectionRequest.Rectangle) return TargetSelection.PickRectangle(ui);
            if (request == TargetSelectionRequest.PickLinked) return TargetSelection.PickLinked(ui);
            return TargetSelection.PickHost(ui);
        }
        /// <summary>
        /// Face and ReferencePlane have their own pickers; TwoLines, and any other value, uses the
        /// two-line picker.
        /// </summary>
        private static PlaneReference PickReference(UIDocument ui, ReferenceRequest request)
        {
            if (request == ReferenceRequest.Face) return ReferenceGeometry.PickPlanarFace(ui);
            if (request == ReferenceRequest.ReferencePlane) return ReferenceGeometry.PickReferencePlane(ui);
            return ReferenceGeometry.PickTwoLines(ui);
        }

        /// <summary>
        /// Builds one result per target, in target order, and then hands the whole list to the
        /// inspection view session together with the reference description and the acceptance
        /// settings.
        /// </summary>
        private static void RunInspection(UIApplication application, IList<TargetReference> targets, PlaneReference reference, PlaneAlignmentSettings settings)
        {
            // One millimetre is 1/304.8 ft, so a 2 mm tolerance becomes about 0.00656 ft. The
            // value is computed and passed along even in exact mode.
            double toleranceFeet = (double)settings.ToleranceMillimetres * 0.0032808398950131233;
            List<AlignmentInspectionResult> results = new List<AlignmentInspectionResult>();
            foreach (TargetReference target in targets)
            {
                Transform transform;
                // ResolveElement can return null; in that case the category text falls back to
                // "Unavailable".
                Element element = target.ResolveElement(out transform);
                ElementGeometryResult geometry = GeometryAnalyzer.Extract(target);
                FaceDistanceResult measurement = RelevantFaceClassificationContract.Evaluate(geometry, reference, settings.Exact, toleranceFeet);
                results.Add(new AlignmentInspectionResult
                {
                    Target = target,
                    ElementIdText = target.StableKey,
                    Category = element == null || element.Category == null ? "Unavailable" : element.Category.Name,
                    Measurement = measurement
                });
            }
            InspectionViewSession.Start(application, results, reference.Description, settings.Exact, settings.ToleranceMillimetres);
        }

        /// <summary>
        /// Checks only whether geometry is available. A target counts as readable when at least one
        /// planar face is extracted; otherwise it counts as unsupported and its limitation is
        /// listed. The linked count is tallied separately from both.
        /// </summary>
        private static void ShowValidation(IList<TargetReference> targets)
        {
            int readable = 0, unsupported = 0, linked = 0;
            StringBuilder review = new StringBuilder();
            foreach (TargetReference target in targets)
            {
                if (target.IsLinked) linked++;
                ElementGeometryResult geometry = GeometryAnalyzer.Extract(target);
                if (geometry.PlanarFaces.Count > 0) readable++;
                else
                {
                    unsupported++;
                    // Limitation lines are appended only while the text is under 1800 characters,
                    // which keeps the report bounded. The last line added can still push it past
                    // that length.
                    if (review.Length < 1800) review.AppendLine(target.StableKey + " | " + geometry.Limitation);
                }
            }
            string message = "Selected elements: " + targets.Count + "\nLinked elements: " + linked + "\nElements with readable planar faces: " + readable + "\nElements without a certifiable planar face: " + unsupported + "\n\nValidation only checks geometry availability. Analyse applies the exterior-facing-face contract.";
            if (review.Length > 0) message += "\n\nGeometry limitations:\n" + review.ToString();
            ZalnetraUi.ShowReport(null, "Plane Alignment Check", "Input geometry validation", message);
        }
    }

    /// <summary>
    /// Defaults are exact mode, zero tolerance and no flip. Load starts from these and overrides
    /// only the attributes that parse.
    /// </summary>
    internal sealed class PlaneAlignmentSettings
    {
        internal bool Exact = true;
        internal decimal ToleranceMillimetres;
        internal bool FlipInspectionSide;
        /// <summary>
        /// Per-user file path; the directory is created only when saving.
        /// </summary>
        private static string PathName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "PlaneAlignmentCheck", "settings.xml"); } }
        internal static PlaneAlignmentSettings Load()
        {
            PlaneAlignmentSettings settings = new PlaneAlignmentSettings();
            try
            {
                // A missing file or folder raises an IOException subtype and a malformed file
                // raises XmlException. Both are caught below, which leaves the defaults in place.
                System.Xml.XmlDocument document = new System.Xml.XmlDocument(); document.Load(PathName);
                System.Xml.XmlElement node = document.DocumentElement; if (node == null) return settings;
                bool exact; if (bool.TryParse(node.GetAttribute("exact"), out exact)) settings.Exact = exact;
                bool flip; if (bool.TryParse(node.GetAttribute("flipInspectionSide"), out flip)) settings.FlipInspectionSide = flip;
                // Parsing with the invariant culture makes "0.5" read the same on any locale.
                // Values outside 0 to 1000 are ignored, which matches the dialog's NumericUpDown
                // range.
                decimal tolerance; if (decimal.TryParse(node.GetAttribute("toleranceMillimetres"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out tolerance) && tolerance >= 0M && tolerance <= 1000M) settings.ToleranceMillimetres = tolerance;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Xml.XmlException) { }
            return settings;
        }
        /// <summary>
        /// Writes all three settings as attributes of a single root element. IO and permission
        /// failures are ignored, so a failed save leaves the previous file unchanged.
        /// </summary>
        internal void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathName));
                System.Xml.XmlDocument document = new System.Xml.XmlDocument(); System.Xml.XmlElement node = document.CreateElement("planeAlignmentCheck");
                node.SetAttribute("exact", Exact.ToString(System.Globalization.CultureInfo.InvariantCulture));
                node.SetAttribute("toleranceMillimetres", ToleranceMillimetres.ToString(System.Globalization.CultureInfo.InvariantCulture));
                node.SetAttribute("flipInspectionSide", FlipInspectionSide.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Writing a .tmp file first and then replacing or moving it means the real
                // settings file is swapped in as a whole rather than rewritten in place.
                document.AppendChild(node); string temporary = PathName + ".tmp"; document.Save(temporary);
                if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Every action button sets one request property and closes the form, so the caller reads at
    /// most one action per showing.
    /// </summary>
    internal sealed class PlaneAlignmentWindow : Form
    {
        internal TargetSelectionRequest SelectionRequest { get; private set; }
        internal ReferenceRequest ReferenceRequest { get; private set; }
        internal bool ValidationRequested { get; private set; }
        internal bool AnalysisRequested { get; private set; }
        /// <summary>
        /// Index 0 is the exact option and index 1 the tolerance option, matching the order in
        /// which the items are added in the constructor.
        /// </summary>
        internal bool Exact { get { return mode.SelectedIndex == 0; } }
        internal decimal ToleranceMillimetres { get { return tolerance.Value; } }
        internal bool FlipInspectionSide { get { return flipSide.Checked; } }
        private readonly ComboBox mode;
        private readonly NumericUpDown tolerance;
        private readonly CheckBox flipSide;
        /// <summary>
        /// Re-entry guard: resizing controls inside ArrangeResponsiveBody raises Layout again,
        /// which would otherwise recurse.
        /// </summary>
        private bool arranging;

        internal PlaneAlignmentWindow(int targetCount, string referenceDescription, PlaneAlignmentSettings settings)
        {
            mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            tolerance = new NumericUpDown { Dock = DockStyle.Fill, DecimalPlaces = 3, Increment = 0.1M, Minimum = 0M, Maximum = 1000M };
            flipSide = new CheckBox { Text = string.Empty, Dock = DockStyle.Fill, CheckAlign = ContentAlignment.MiddleCenter };
            ClientSize = new Size(800, 536); StartPosition = FormStartPosition.CenterScreen; ZalnetraUi.ConfigureToolForm(this, "Plane Alignment Check | v0.01.2");
            Panel bodyViewport = new Panel { Name = "bodyViewport", Left = 0, Top = 0, Width = ClientSize.Width, Height = ClientSize.Height - 48, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true, Margin = Padding.Empty, Padding = Padding.Empty };
            TableLayoutPanel grid = new TableLayoutPanel { Name = "masterGrid", Left = 28, Top = 16, Width = bodyViewport.ClientSize.Width - 56, Height = bodyViewport.ClientSize.Height - 32, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, MinimumSize = new Size(700, 470), ColumnCount = 4, RowCount = 10, Margin = Padding.Empty, Padding = Padding.Empty };
            for (int i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            // Ten rows: count, section title, target buttons, section title, reference buttons,
            // reference text, contract, flip and note get fixed heights, and the last row, holding
            // the action buttons, takes the remaining space.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            ToolTip tips = new ToolTip { AutoPopDelay = 10000, InitialDelay = 450, ReshowDelay = 100 };

            Label count = new Label { Text = targetCount + " model element(s) selected", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            grid.Controls.Add(count, 0, 0); grid.SetColumnSpan(count, 4); AddSection(grid, "ELEMENTS TO INSPECT", 1);
            AddButton(grid, "Use selection", TargetSelectionRequest.Current, 0, 2); AddButton(grid, "Pick elements", TargetSelectionRequest.Pick, 1, 2); AddButton(grid, "Window select", TargetSelectionRequest.Rectangle, 2, 2); AddButton(grid, "Pick linked", TargetSelectionRequest.PickLinked, 3, 2);
            tips.SetToolTip(count, "Only the selected processable model elements are inspected; the project is not scanned.");

            AddSection(grid, "REFERENCE PLANE", 3);
            // The face button spans two columns, so the three reference buttons fill all four
            // columns.
            Button face = AddReferenceButton(grid, "Pick planar face", ReferenceRequest.Face, 0, 4); grid.SetColumnSpan(face, 2); AddReferenceButton(grid, "Pick reference plane", ReferenceRequest.ReferencePlane, 2, 4); AddReferenceButton(grid, "Pick two lines", ReferenceRequest.TwoLines, 3, 4);
            Label reference = new Label { Text = string.IsNullOrEmpty(referenceDescription) ? "No reference plane selected" : referenceDescription, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            grid.Controls.Add(reference, 0, 5); grid.SetColumnSpan(reference, 4); tips.SetToolTip(reference, "The signed result uses this plane and the inspection-side direction selected below.");
            Label contractLabel = new Label { Text = "Acceptance contract", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; grid.Controls.Add(contractLabel, 0, 6);
            mode.Items.Add("Exact within numerical epsilon"); mode.Items.Add("Within explicit tolerance"); mode.SelectedIndex = settings.Exact ? 0 : 1; grid.Controls.Add(mode, 1, 6); grid.SetColumnSpan(mode, 2);
            // Clamping first keeps the assignment inside the control's 0 to 1000 range, where
            // NumericUpDown would otherwise throw. The tolerance box is disabled in exact mode.
            tolerance.Value = Math.Max(tolerance.Minimum, Math.Min(tolerance.Maximum, settings.ToleranceMillimetres)); grid.Controls.Add(tolerance, 3, 6); tolerance.Enabled = !settings.Exact;
            // Switching to the tolerance option (index 1) enables the box; switching back disables
            // it again.
            mode.SelectedIndexChanged += delegate { tolerance.Enabled = mode.SelectedIndex == 1; };
            tips.SetToolTip(mode, "Exact uses a numerical epsilon only. Tolerance accepts the whole relevant face inside the entered band.");
            tips.SetToolTip(tolerance, "Engineering tolerance in millimetres. It is independent from display rounding.");
            flipSide.Checked = settings.FlipInspectionSide; grid.Controls.Add(flipSide, 0, 7); Label flipLabel = new Label { Text = "Flip inspection side", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; grid.Controls.Add(flipLabel, 1, 7); grid.SetColumnSpan(flipLabel, 3); tips.SetToolTip(flipSide, "Reverse which outward-facing element face is considered the exterior inspection face."); tips.SetToolTip(flipLabel, "Reverse which outward-facing element face is considered the exterior inspection face.");
            Label note = new Label { Text = "Read-only geometry inspection. All provably coplanar outward-facing planar surfaces are checked. Ambiguous or unsupported geometry is reported as Not evaluated; no geometry or material is changed.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }; ZalnetraUi.StyleNote(note); grid.Controls.Add(note, 0, 8); grid.SetColumnSpan(note, 4);
            Button validate = new Button { Text = "Validate Inputs", Dock = DockStyle.Fill }; validate.Enabled = targetCount > 0; validate.Click += delegate { ValidationRequested = true; Close(); };
            // Analyse needs both targets and a non-empty reference description; Validate needs
            // only targets.
            Button analyse = new Button { Text = "Analyse", Dock = DockStyle.Fill, Enabled = targetCount > 0 && !string.IsNullOrEmpty(referenceDescription) }; analyse.Click += delegate { AnalysisRequested = true; Close(); };
            Button close = new Button { Text = "Close", Dock = DockStyle.Fill }; close.Click += delegate { Close(); };
            grid.Controls.Add(validate, 0, 9); grid.SetColumnSpan(validate, 2); grid.Controls.Add(analyse, 2, 9); grid.Controls.Add(close, 3, 9);
            bodyViewport.Controls.Add(grid); Controls.Add(bodyViewport);
            ZalnetraUi.ApplyFonts(this);
            // The height read before the footer is added is reused below to size the viewport 48
            // pixels shorter than the client area.
            int clientHeight = ClientSize.Height;
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Plane Alignment Check", "0.01.2", new ToolRelease[] { new ToolRelease("0.01.2", new DateTime(2026, 9, 24), new string[] { "Replaced display-name orphan deletion with exact ownership records bound to View UniqueId.", "Qualified view-set results without claiming native rendered visibility." }), new ToolRelease("0.01.1", new DateTime(2026, 9, 24), new string[] { "Prevented smaller protrusions and mixed unsupported geometry from producing a false pass.", "Added verified cleanup retry and isolated, section-framed inspection visibility reporting." }), new ToolRelease("0.01.0", new DateTime(2026, 9, 24), new string[] { "Added isolated plane-definition and geometry-validation foundations.", "Added preselection, filtered picking, window selection, and linked-element picking." }) }));
            // The grid height never drops below its 470-pixel minimum, so a short viewport scrolls
            // instead of squeezing rows.
            bodyViewport.Height = clientHeight - 48; grid.Height = Math.Max(grid.MinimumSize.Height, bodyViewport.ClientSize.Height - 32); MinimumSize = new Size(760, 600); CancelButton = close;
            Layout += delegate { ArrangeResponsiveBody(bodyViewport, grid); };
            ArrangeResponsiveBody(bodyViewport, grid);
            // Saving on FormClosed covers every way of closing, including the selection and
            // reference buttons, so the choices persist even when the dialog closes only for a
            // pick.
            FormClosed += delegate { settings.Exact = Exact; settings.ToleranceMillimetres = ToleranceMillimetres; settings.FlipInspectionSide = FlipInspectionSide; settings.Save(); };
        }
        /// <summary>
        /// Stacks the header, the scrolling viewport and the footer. The viewport fills the gap
        /// between the header's bottom edge and the footer's top, one pixel in from each side, and
        /// the grid sits inset inside it. Neither the viewport nor the grid goes below its minimum
        /// size.
        /// </summary>
        private void ArrangeResponsiveBody(Panel viewport, TableLayoutPanel grid)
        {
            if (arranging || viewport == null || grid == null) return;
            arranging = true;
            try
            {
                Control header = Controls["__zentanorHeader"]; Control footer = Controls["versionFooter"];
                int top = header == null ? 0 : header.Bottom;
                int footerTop = footer == null ? ClientSize.Height : ClientSize.Height - footer.Height;
                if (footer != null) footer.SetBounds(0, footerTop, ClientSize.Width, footer.Height);
                viewport.SetBounds(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, footerTop - top));
                // Insets scale with DPI and have floors. At 96 DPI they are 28 and 16 pixels; at
                // 144 DPI they are 42 and 24.
                int inset = Math.Max(16, (int)Math.Round(28d * DeviceDpi / 96d));
                int verticalInset = Math.Max(10, (int)Math.Round(16d * DeviceDpi / 96d));
                grid.SetBounds(inset, verticalInset, Math.Max(grid.MinimumSize.Width, viewport.ClientSize.Width - inset * 2), Math.Max(grid.MinimumSize.Height, viewport.ClientSize.Height - verticalInset * 2));
            }
            finally { arranging = false; }
        }
        /// <summary>
        /// Full-width section title spanning all four columns of the given row.
        /// </summary>
        private static void AddSection(TableLayoutPanel grid, string text, int row)
        {
            Label label = new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }; ZalnetraUi.StyleSectionTitle(label); grid.Controls.Add(label, 0, row); grid.SetColumnSpan(label, 4);
        }
        private Button AddReferenceButton(TableLayoutPanel grid, string text, ReferenceRequest request, int column, int row)
        {
            Button button = new Button { Text = text, Dock = DockStyle.Fill }; button.Click += delegate { ReferenceRequest = request; Close(); }; grid.Controls.Add(button, column, row); return button;
        }
        private void AddButton(TableLayoutPanel grid, string text, TargetSelectionRequest request, int column, int row)
        {
            Button button = new Button { Text = text, Dock = DockStyle.Fill }; button.Click += delegate { SelectionRequest = request; Close(); }; grid.Controls.Add(button, column, row);
        }
    }

    /// <summary>
    /// Immutable value type; every operator returns a new vector.
    /// </summary>
    internal struct Vector3d
    {
        internal readonly double X, Y, Z; internal Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3d operator *(Vector3d value, double scale) { return new Vector3d(value.X * scale, value.Y * scale, value.Z * scale); }
        internal double Dot(Vector3d other) { return X * other.X + Y * other.Y + Z * other.Z; }
        /// <summary>
        /// Right-handed cross product: (1,0,0) crossed with (0,1,0) gives (0,0,1).
        /// </summary>
        internal Vector3d Cross(Vector3d other) { return new Vector3d(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X); }
        internal double Length { get { return Math.Sqrt(Dot(this)); } }
        /// <summary>
        /// Throws when the length is at most epsilon; otherwise divides each component by the
        /// length, so (3,4,0) becomes (0.6,0.8,0).
        /// </summary>
        internal Vector3d Unit(double epsilon) { double length = Length; if (length <= epsilon) throw new ArgumentException("Vector is degenerate."); return this * (1.0 / length); }
    }

    internal struct Line3d
    {
        internal readonly Vector3d Start; internal readonly Vector3d End;
        internal Line3d(Vector3d start, Vector3d end) { Start = start; End = end; }
    }

    /// <summary>
    /// Plane given by a point and a normal that is normalised on construction, so a zero or
    /// near-zero normal throws here.
    /// </summary>
    internal sealed class PlaneEquation
    {
        internal readonly Vector3d Origin; internal readonly Vector3d Normal;
        internal PlaneEquation(Vector3d origin, Vector3d normal, double epsilon)
        {
            Origin = origin; Normal = normal.Unit(epsilon);
        }
        /// <summary>
        /// Because the normal is a unit vector, the result is a true distance whose sign is
        /// positive on the normal's side. With origin (0,0,0), normal (0,0,2) normalised to (0,0,1)
        /// and point (1,1,3), the result is 3.
        /// </summary>
        internal double SignedDistance(Vector3d point) { return (point - Origin).Dot(Normal); }
    }

    /// <summary>
    /// Plain data carrier for one measurement; fields not set by the producer stay at their
    /// defaults.
    /// </summary>
    internal sealed class FaceDistanceResult
    {
        internal AlignmentState State; internal double Minimum; internal double Maximum; internal double MaximumAbsolute;
        internal double TiltRadians; internal int RelevantFaceCount; internal string Reason;
    }

    internal sealed class FaceCandidateData
    {
        internal int Index; internal Vector3d Origin; internal Vector3d Normal; internal double Area; internal IList<Vector3d> Boundary;
        internal bool HasUnsupportedCurvedBoundary;
    }

    /// <summary>
    /// Holds the indices chosen as relevant faces and the reason behind the choice.
    /// </summary>
    internal sealed class RelevantFaceSelection
    {
        internal readonly List<int> Indices = new List<int>();
        internal string Reason;
        /// <summary>
        /// An empty index list counts as ambiguous, so no relevant face means no certain selection.
        /// </summary>
        internal bool IsAmbiguous { get { return Indices.Count == 0; } }
    }
}
