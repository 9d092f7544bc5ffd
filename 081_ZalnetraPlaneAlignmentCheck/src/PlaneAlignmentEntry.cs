/*
 * Runs a read-only Revit command that lets the user choose model elements and a reference plane,
 * then measures how the elements' planar faces sit against that plane. Execute loops around a
 * modal window: each button records one request and closes the window, Execute carries out that
 * request (target selection, reference pick, validation report or analysis), then reopens the
 * window with the new target count and reference description. The loop ends when the window closes
 * with no request or when an analysis starts. Settings are loaded once from an XML file under the
 * user's application-data folder, and the window writes the user's choices back into that same
 * object and saves it every time it closes, so the next window and the inspection see them. The
 * remaining types are small vector and plane maths, result holders, and the rules for view
 * ownership and cleanup tracking.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>Read-only model-element planarity inspector.</summary>
    public static class PlaneAlignmentEntry
    {
        /// <summary>External entry point.</summary>
        public static void Execute(object application)
        {
            // The argument arrives as object, so the cast yields null for anything that is not a
            // UIApplication; that case gets the same no-project report as a missing active
            // document.
            UIApplication uiApplication = application as UIApplication;
            if (uiApplication == null || uiApplication.ActiveUIDocument == null)
            {
                ZalnetraUi.ShowReport(null, "Plane Alignment Check",
                    "No active project", "Open a Revit project before running this inspection tool.");
                return;
            }
            UIDocument ui = uiApplication.ActiveUIDocument;
            if (ui.Document.IsFamilyDocument)
            {
                ZalnetraUi.ShowReport(null, "Plane Alignment Check", "Project required",
                    "This inspection candidate currently supports project documents only.");
                return;
            }

            // Targets start from the current Revit selection, and the reference starts null, so
            // the first window keeps Analyse disabled.
            List<TargetReference> targets = TargetSelection.FromCurrent(ui);
            PlaneReference reference = null;
            // The window's FormClosed handler mutates this object and saves it, which is how the
            // mode, tolerance and flip chosen in the window reach RunInspection below.
            PlaneAlignmentSettings settings = PlaneAlignmentSettings.Load();
            // A fresh window is built on each pass. Every action button sets a single request and
            // closes, so normally at most one of the branches below runs per pass.
            while (true)
            {
                TargetSelectionRequest selectionRequest;
                ReferenceRequest referenceRequest;
                bool validationRequested;
                bool analysisRequested;
                using (PlaneAlignmentWindow window = new PlaneAlignmentWindow(
                    targets.Count,
                    reference == null ? null : reference.Description,
                    settings))
                {
                    window.ShowDialog();
                    selectionRequest = window.SelectionRequest;
                    referenceRequest = window.ReferenceRequest;
                    validationRequested = window.ValidationRequested;
                    analysisRequested = window.AnalysisRequested;
                }
                // Closing through the Close button, Escape or the title bar leaves every request
                // unset, and that ends the command.
                if (selectionRequest == TargetSelectionRequest.None
                    && referenceRequest == ReferenceRequest.None
                    && !validationRequested
                    && !analysisRequested) break;

                // A cancelled pick is swallowed and the window simply reopens. Any other exception
                // is reported and the loop continues, so a failed analysis returns the user to the
                // window instead of ending the command.
                try
                {
                    if (selectionRequest != TargetSelectionRequest.None)
                    {
                        List<TargetReference> replacement = Select(ui, selectionRequest);
                        // An empty result keeps the previous targets, so a pick that yields
                        // nothing does not wipe out an existing selection.
                        if (replacement.Count > 0) targets = replacement;
                    }
                    if (referenceRequest != ReferenceRequest.None) reference = PickReference(ui, referenceRequest);
                    if (validationRequested) ShowValidation(targets);
                    if (analysisRequested)
                    {
                        // These checks repeat the window's Analyse enablement rule, so the same
                        // preconditions hold even if a request arrives by another route.
                        if (targets.Count == 0)
                            throw new InvalidOperationException("Select at least one processable model element.");
                        if (reference == null)
                            throw new InvalidOperationException("Define a reference plane before analysing.");
                        // The flip is applied only to the value handed to the inspection; the
                        // reference variable keeps what was picked.
                        RunInspection(uiApplication, targets,
                            reference.WithInspectionSide(settings.FlipInspectionSide), settings);
                        // A completed analysis ends the loop; the inspection view session takes
                        // over from here.
                        break;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowReport(null, "Plane Alignment Check", "Nothing changed", exception.Message);
                }
            }
        }

        /// <summary>
        /// Requests not matched here, including Pick, fall through to picking host elements. None
        /// never arrives because Execute filters it out.
        /// </summary>
        private static List<TargetReference> Select(UIDocument ui, TargetSelectionRequest request)
        {
            if (request == TargetSelectionRequest.Current) return TargetSelection.FromCurrent(ui);
            if (request == TargetSelectionRequest.Rectangle) return TargetSelection.PickRectangle(ui);
            if (request == TargetSelectionRequest.PickLinked) return TargetSelection.PickLinked(ui);
            return TargetSelection.PickHost(ui);
        }
        /// <summary>
        /// Any request other than Face or ReferencePlane, in practice TwoLines, uses the two-line
        /// pick.
        /// </summary>
        private static PlaneReference PickReference(UIDocument ui, ReferenceRequest request)
        {
            if (request == ReferenceRequest.Face) return ReferenceGeometry.PickPlanarFace(ui);
            if (request == ReferenceRequest.ReferencePlane) return ReferenceGeometry.PickReferencePlane(ui);
            return ReferenceGeometry.PickTwoLines(ui);
        }

        private static void RunInspection(UIApplication application, IList<TargetReference> targets,
            PlaneReference reference, PlaneAlignmentSettings settings)
        {
            // Revit lengths are internal feet and one foot is 304.8 mm, so a 5 mm tolerance
            // becomes 5 / 304.8 ≈ 0.01640 ft.
            double toleranceFeet = (double)settings.ToleranceMillimetres / 304.8d;
            List<AlignmentInspectionResult> results = new List<AlignmentInspectionResult>();
            // Produces one result per target, in target order. The element is resolved here only
            // to read its category name.
            foreach (TargetReference target in targets)
            {
                Autodesk.Revit.DB.Transform resolvedTransform;
                Element element = target.ResolveElement(out resolvedTransform);
                ElementGeometryResult geometry = GeometryAnalyzer.Extract(target);
                FaceDistanceResult measurement = RelevantFaceClassificationContract.Evaluate(
                    geometry, reference, settings.Exact, toleranceFeet);
                // The category falls back to "Unavailable" when the element or its category is
                // null, so a target that cannot be resolved still gets a result row.
                results.Add(new AlignmentInspectionResult
                {
                    Target = target,
                    ElementIdText = target.StableKey,
                    Category = element == null || element.Category == null ? "Unavailable" : element.Category.Name,
                    Measurement = measurement
                });
            }
            // The session receives the tolerance in millimetres, whereas the face evaluation above
            // used feet.
            InspectionViewSession.Start(application, results, reference.Description, settings.Exact, settings.ToleranceMillimetres);
        }

        /// <summary>
        /// Counts only whether geometry can be read: an element is readable when extraction returns
        /// at least one planar face, with no face-selection contract applied.
        /// </summary>
        private static void ShowValidation(IList<TargetReference> targets)
        {
            int readable = 0, unavailable = 0, linked = 0;
            StringBuilder limitations = new StringBuilder();
            foreach (TargetReference target in targets)
            {
                // Linked is counted separately, so a linked element is also counted as either
                // readable or unavailable.
                if (target.IsLinked) linked++;
                ElementGeometryResult geometry = GeometryAnalyzer.Extract(target);
                if (geometry.PlanarFaces.Count > 0) readable++;
                else
                {
                    unavailable++;
                    // Length is checked before appending, so the list stops growing once it
                    // reaches 1800 characters, and the last line added may carry it a little past
                    // that.
                    if (limitations.Length < 1800) limitations.AppendLine(target.StableKey + " | " + geometry.Limitation);
                }
            }
            string message = "Selected elements: " + targets.Count
                + "\nLinked elements: " + linked
                + "\nElements with readable planar faces: " + readable
                + "\nElements without a certifiable planar face: " + unavailable
                + "\n\nValidation only checks geometry availability. Analyse applies the exterior-facing-face contract.";
            if (limitations.Length > 0) message += "\n\nGeometry limitations:\n" + limitations;
            ZalnetraUi.ShowReport(null, "Plane Alignment Check", "Input geometry validation", message);
        }
    }

    /// <summary>
    /// Holds the three persisted choices. When the file is missing or unreadable the defaults are
    /// exact mode on, a tolerance of 0 mm and no flip.
    /// </summary>
    internal sealed class PlaneAlignmentSettings
    {
        internal decimal ToleranceMillimetres;
        internal bool FlipInspectionSide;
        private static string PathName
        {
            get
            {
                // The file is stored in a fixed subfolder of the roaming application-data folder
                // for the current user.
                return System.IO.Path.Combine(System.Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                    "ZALNETRA", "PlaneAlignmentCheck", "settings.xml");
            }
        }
        /// <summary>
        /// Each value is read independently: an attribute that is missing or does not parse leaves
        /// its default while the other attributes still load.
        /// </summary>
        internal static PlaneAlignmentSettings Load()
        {
            PlaneAlignmentSettings value = new PlaneAlignmentSettings();
            try
            {
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities named
                // in the file.
                document.XmlResolver = null;
                document.Load(PathName);
                System.Xml.XmlElement root = document.DocumentElement;
                if (root == null) return value;
                bool exact;
                // bool.TryParse ignores case, so the "True"/"False" text written by Save reads
                // back correctly.
                if (bool.TryParse(root.GetAttribute("exact"), out exact)) value.Exact = exact;
                bool flipInspectionSide;
                if (bool.TryParse(root.GetAttribute("flipInspectionSide"), out flipInspectionSide))
                    value.FlipInspectionSide = flipInspectionSide;
                decimal tolerance;
                // Invariant culture matches Save. The 0–1000 range matches the window's spinner,
                // so "2.5" loads as 2.5 while "1500" keeps the default of 0.
                if (decimal.TryParse(root.GetAttribute("toleranceMillimetres"),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out tolerance)
                    && tolerance >= 0m && tolerance <= 1000m)
                    value.ToleranceMillimetres = tolerance;
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Xml.XmlException) { }
            return value;
        }
        internal void Save()
        {
            try
            {
                // Creates the settings folder on the first save; this does nothing when the folder
                // already exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName));
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                System.Xml.XmlElement root = document.CreateElement("planeAlignmentCheck");
                root.SetAttribute("exact", Exact.ToString(System.Globalization.CultureInfo.InvariantCulture));
                root.SetAttribute("toleranceMillimetres", ToleranceMillimetres.ToString(System.Globalization.CultureInfo.InvariantCulture));
                root.SetAttribute("flipInspectionSide", FlipInspectionSide.ToString(System.Globalization.CultureInfo.InvariantCulture));
                document.AppendChild(root);
                // Writes to a side file first, then swaps it in, so the settings file is replaced
                // as a whole. File.Replace is used when a file exists (with no backup, because the
                // backup path is null), and Move otherwise.
                string temporaryPath = PathName + ".tmp";
                document.Save(temporaryPath);
                if (System.IO.File.Exists(PathName)) System.IO.File.Replace(temporaryPath, PathName, null);
                else System.IO.File.Move(temporaryPath, PathName);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Exact mode is the default whenever Load finds no valid value.
        /// </summary>
        internal bool Exact = true;
    }

    internal sealed partial class PlaneAlignmentWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Re-entry guard for ArrangeResponsiveBody, whose SetBounds calls raise Layout again.
        /// </summary>
        private bool arranging;
        /// <summary>
        /// The four request properties start as None or false, and at most one is set, by the
        /// clicked button, just before Close.
        /// </summary>
        internal TargetSelectionRequest SelectionRequest { get; private set; }
        internal ReferenceRequest ReferenceRequest { get; private set; }
        internal bool ValidationRequested { get; private set; }
        internal bool AnalysisRequested { get; private set; }
        /// <summary>
        /// Index 0 is the first item added to the mode list, the exact-within-epsilon option.
        /// </summary>
        internal bool Exact
        {
            get { return mode.SelectedIndex == 0; }
        }
        internal decimal ToleranceMillimetres
        {
            get { return tolerance.Value; }
        }
        internal bool FlipInspectionSide
        {
            get { return flipSide.Checked; }
        }

        /// <summary>
        /// DropDownList restricts the box to its two items, so SelectedIndex is only ever 0 or 1
        /// once set.
        /// </summary>
        private readonly System.Windows.Forms.ComboBox mode = new System.Windows.Forms.ComboBox
        { Dock = System.Windows.Forms.DockStyle.Fill, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
        /// <summary>
        /// The 0–1000 mm range is the same range Load accepts, and values are shown to three
        /// decimals.
        /// </summary>
        private readonly System.Windows.Forms.NumericUpDown tolerance = new System.Windows.Forms.NumericUpDown
        { Dock = System.Windows.Forms.DockStyle.Fill, DecimalPlaces = 3, Increment = 0.1m, Minimum = 0m, Maximum = 1000m };
        private readonly System.Windows.Forms.CheckBox flipSide = new System.Windows.Forms.CheckBox
        { Text = string.Empty, Dock = System.Windows.Forms.DockStyle.Fill, CheckAlign = System.Drawing.ContentAlignment.MiddleCenter };

        /// <summary>
        /// The target count and reference description decide which action buttons are enabled. The
        /// settings seed the controls and receive the user's choices when the window closes.
        /// </summary>
        internal PlaneAlignmentWindow(int targetCount, string referenceDescription, PlaneAlignmentSettings settings)
        {
            ClientSize = new System.Drawing.Size(800, 536);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Plane Alignment Check | v0.01.2");

            System.Windows.Forms.AnchorStyles allSides = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            // Starting bounds only: the viewport is 48 px shorter than the client area and the
            // grid is inset 28/16 px. ArrangeResponsiveBody recomputes both later.
            System.Windows.Forms.Panel bodyViewport = new System.Windows.Forms.Panel
            {
                Name = "bodyViewport", Left = 0, Top = 0, Width = ClientSize.Width, Height = ClientSize.Height - 48,
                Anchor = allSides, AutoScroll = true,
                Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty
            };
            System.Windows.Forms.TableLayoutPanel grid = new System.Windows.Forms.TableLayoutPanel
            {
                Name = "masterGrid", Left = 28, Top = 16,
                Width = bodyViewport.ClientSize.Width - 56, Height = bodyViewport.ClientSize.Height - 32,
                Anchor = allSides, MinimumSize = new System.Drawing.Size(700, 470), ColumnCount = 4, RowCount = 10,
                Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty
            };
            // Four equal 25% columns; each button row places one control per column unless a
            // control spans more.
            for (int column = 0; column < 4; column++)
                grid.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25f));
            // Rows from top: target summary, section title, selection buttons, section title,
            // reference buttons, reference summary, contract, flip, note, action buttons. The
            // fixed rows total 388 px, so at the 470 px minimum the last row gets 82 px.
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 62f));
            grid.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));

            System.Windows.Forms.ToolTip toolTip = new System.Windows.Forms.ToolTip
            { AutoPopDelay = 10000, InitialDelay = 450, ReshowDelay = 100 };

            System.Windows.Forms.Label targetSummary = new System.Windows.Forms.Label
            {
                Text = targetCount + " model element(s) selected", Dock = System.Windows.Forms.DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true
            };
            grid.Controls.Add(targetSummary, 0, 0);
            grid.SetColumnSpan(targetSummary, 4);

            AddSection(grid, "ELEMENTS TO INSPECT", 1);
            AddButton(grid, "Use selection", TargetSelectionRequest.Current, 0, 2);
            AddButton(grid, "Pick elements", TargetSelectionRequest.Pick, 1, 2);
            AddButton(grid, "Window select", TargetSelectionRequest.Rectangle, 2, 2);
            AddButton(grid, "Pick linked", TargetSelectionRequest.PickLinked, 3, 2);
            toolTip.SetToolTip(targetSummary, "Only the selected processable model elements are inspected; the project is not scanned.");

            AddSection(grid, "REFERENCE PLANE", 3);
            // The face button spans columns 0–1, leaving columns 2 and 3 for the other two
            // reference buttons.
            System.Windows.Forms.Button faceButton = AddReferenceButton(grid, "Pick planar face", ReferenceRequest.Face, 0, 4);
            grid.SetColumnSpan(faceButton, 2);
            AddReferenceButton(grid, "Pick reference plane", ReferenceRequest.ReferencePlane, 2, 4);
            AddReferenceButton(grid, "Pick two lines", ReferenceRequest.TwoLines, 3, 4);
            System.Windows.Forms.Label referenceSummary = new System.Windows.Forms.Label
            {
                Text = string.IsNullOrEmpty(referenceDescription) ? "No reference plane selected" : referenceDescription,
                Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true
            };
            grid.Controls.Add(referenceSummary, 0, 5);
            grid.SetColumnSpan(referenceSummary, 4);
            toolTip.SetToolTip(referenceSummary, "The signed result uses this plane and the inspection-side direction selected below.");

            System.Windows.Forms.Label contractLabel = new System.Windows.Forms.Label
            { Text = "Acceptance contract", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            grid.Controls.Add(contractLabel, 0, 6);
            mode.Items.Add("Exact within numerical epsilon");
            mode.Items.Add("Within explicit tolerance");
            mode.SelectedIndex = settings.Exact ? 0 : 1;
            grid.Controls.Add(mode, 1, 6);
            grid.SetColumnSpan(mode, 2);
            // Clamped first because NumericUpDown.Value throws when assigned a value outside
            // Minimum..Maximum.
            tolerance.Value = Math.Max(tolerance.Minimum, Math.Min(tolerance.Maximum, settings.ToleranceMillimetres));
            grid.Controls.Add(tolerance, 3, 6);
            // The tolerance is editable only in tolerance mode, both initially and after each
            // change of mode.
            tolerance.Enabled = !settings.Exact;
            mode.SelectedIndexChanged += delegate { tolerance.Enabled = mode.SelectedIndex == 1; };
            toolTip.SetToolTip(mode, "Exact uses a numerical epsilon only. Tolerance accepts the whole relevant face inside the entered band.");
            toolTip.SetToolTip(tolerance, "Engineering tolerance in millimetres. It is independent from display rounding.");

            flipSide.Checked = settings.FlipInspectionSide;
            grid.Controls.Add(flipSide, 0, 7);
            System.Windows.Forms.Label flipLabel = new System.Windows.Forms.Label
            { Text = "Flip inspection side", Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            grid.Controls.Add(flipLabel, 1, 7);
            grid.SetColumnSpan(flipLabel, 3);
            toolTip.SetToolTip(flipSide, "Reverse which outward-facing element face is considered the exterior inspection face.");
            toolTip.SetToolTip(flipLabel, "Reverse which outward-facing element face is considered the exterior inspection face.");

            System.Windows.Forms.Label note = new System.Windows.Forms.Label
            {
                Text = "Read-only geometry inspection. All provably coplanar outward-facing planar surfaces are checked. Ambiguous or unsupported geometry is reported as Not evaluated; no geometry or material is changed.",
                Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true
            };
            ZalnetraUi.StyleNote(note);
            grid.Controls.Add(note, 0, 8);
            grid.SetColumnSpan(note, 4);

            // Validation needs at least one target.
            System.Windows.Forms.Button validateButton = new System.Windows.Forms.Button
            { Text = "Validate Inputs", Dock = System.Windows.Forms.DockStyle.Fill, Enabled = targetCount > 0 };
            validateButton.Click += delegate { ValidationRequested = true; Close(); };
            // Analyse needs targets and a non-empty reference description, and Execute checks the
            // same two conditions before it runs.
            System.Windows.Forms.Button analyseButton = new System.Windows.Forms.Button
            {
                Text = "Analyse", Dock = System.Windows.Forms.DockStyle.Fill,
                Enabled = targetCount > 0 && !string.IsNullOrEmpty(referenceDescription)
            };
            analyseButton.Click += delegate { AnalysisRequested = true; Close(); };
            System.Windows.Forms.Button closeButton = new System.Windows.Forms.Button
            { Text = "Close", Dock = System.Windows.Forms.DockStyle.Fill };
            closeButton.Click += delegate { Close(); };
            grid.Controls.Add(validateButton, 0, 9);
            grid.SetColumnSpan(validateButton, 2);
            grid.Controls.Add(analyseButton, 2, 9);
            grid.Controls.Add(closeButton, 3, 9);

            bodyViewport.Controls.Add(grid);
            Controls.Add(bodyViewport);
            ZalnetraUi.ApplyFonts(this);
            // The client height is captured before the footer is added and is used afterwards to
            // size the viewport.
            int clientHeight = ClientSize.Height;
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Plane Alignment Check", "0.01.2", new ToolRelease[]
            {
                new ToolRelease("0.01.2", new DateTime(2026, 9, 24), new string[]
                {
                    "Replaced display-name orphan deletion with exact ownership records bound to View UniqueId.",
                    "Qualified view-set results without claiming native rendered visibility."
                }),
                new ToolRelease("0.01.1", new DateTime(2026, 9, 24), new string[]
                {
                    "Prevented smaller protrusions and mixed unsupported geometry from producing a false pass.",
                    "Added verified cleanup retry and isolated, section-framed inspection visibility reporting."
                }),
                new ToolRelease("0.01.0", new DateTime(2026, 9, 24), new string[]
                {
                    "Added isolated plane-definition and geometry-validation foundations.",
                    "Added preselection, filtered picking, window selection, and linked-element picking."
                })
            }));
            bodyViewport.Height = clientHeight - 48;
            // The grid never drops below its minimum size; a smaller viewport scrolls instead,
            // because AutoScroll is on.
            grid.Height = Math.Max(grid.MinimumSize.Height, bodyViewport.ClientSize.Height - 32);
            MinimumSize = new System.Drawing.Size(760, 600);
            // Escape clicks Close, which leaves every request unset, so Execute ends the command.
            CancelButton = closeButton;
            // Re-runs the arrangement on every layout pass; the arranging flag absorbs the nested
            // Layout events that SetBounds causes.
            Layout += delegate { ArrangeResponsiveBody(bodyViewport, grid); };
            ArrangeResponsiveBody(bodyViewport, grid);
            // Runs on every close, including closes from action buttons, so the choices are saved
            // and carried into the next window even when a pick follows.
            FormClosed += delegate
            {
                settings.Exact = Exact;
                settings.ToleranceMillimetres = ToleranceMillimetres;
                settings.FlipInspectionSide = FlipInspectionSide;
                settings.Save();
            };
        }

        private void ArrangeResponsiveBody(System.Windows.Forms.Panel viewport, System.Windows.Forms.TableLayoutPanel grid)
        {
            // Returns at once when a nested call occurs or a control is missing; the finally block
            // clears the flag even if sizing throws.
            if (arranging || viewport == null || grid == null) return;
            arranging = true;
            try
            {
                // The header and footer are found by control name. If a control is absent, the
                // body starts at the top or runs to the bottom edge.
                System.Windows.Forms.Control header = Controls["__zentanorHeader"];
                System.Windows.Forms.Control footer = Controls["versionFooter"];
                int headerBottom = header == null ? 0 : header.Bottom;
                int footerTop = footer == null ? ClientSize.Height : ClientSize.Height - footer.Height;
                // Pins the footer to the bottom edge at full client width.
                if (footer != null) footer.SetBounds(0, footerTop, ClientSize.Width, footer.Height);
                int allowedWidth = Math.Max(1, ClientSize.Width - 2);
                // The viewport fills the space between header and footer with a 1 px side margin,
                // and each size is at least 1 so it never collapses to zero.
                viewport.SetBounds(1, headerBottom, allowedWidth, Math.Max(1, footerTop - headerBottom));
                // Insets scale with DPI: at 96 dpi they are 28 and 16, at 144 dpi 42 and 24, never
                // below 16 and 10.
                int horizontalInset = Math.Max(16, (int)Math.Round(28d * DeviceDpi / 96d));
                int verticalInset = Math.Max(10, (int)Math.Round(16d * DeviceDpi / 96d));
                grid.SetBounds(horizontalInset, verticalInset,
                    Math.Max(grid.MinimumSize.Width, viewport.ClientSize.Width - horizontalInset * 2),
                    Math.Max(grid.MinimumSize.Height, viewport.ClientSize.Height - verticalInset * 2));
            }
            finally { arranging = false; }
        }

        /// <summary>
        /// Adds a styled title that spans all four columns of the given row.
        /// </summary>
        private static void AddSection(System.Windows.Forms.TableLayoutPanel grid, string text, int row)
        {
            System.Windows.Forms.Label label = new System.Windows.Forms.Label
            { Text = text, Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            ZalnetraUi.StyleSectionTitle(label);
            grid.Controls.Add(label, 0, row);
            grid.SetColumnSpan(label, 4);
        }
        private System.Windows.Forms.Button AddReferenceButton(System.Windows.Forms.TableLayoutPanel grid,
            string text, ReferenceRequest request, int column, int row)
        {
            System.Windows.Forms.Button button = new System.Windows.Forms.Button { Text = text, Dock = System.Windows.Forms.DockStyle.Fill };
            // Each click handler captures its own request parameter, so every button reports the
            // request it was created with.
            button.Click += delegate { ReferenceRequest = request; Close(); };
            grid.Controls.Add(button, column, row);
            return button;
        }
        private void AddButton(System.Windows.Forms.TableLayoutPanel grid, string text,
            TargetSelectionRequest request, int column, int row)
        {
            System.Windows.Forms.Button button = new System.Windows.Forms.Button { Text = text, Dock = System.Windows.Forms.DockStyle.Fill };
            button.Click += delegate { SelectionRequest = request; Close(); };
            grid.Controls.Add(button, column, row);
        }
    }

    /// <summary>
    /// Immutable 3D vector used for the plane maths below.
    /// </summary>
    internal struct Vector3d
    {
        internal readonly double X, Y, Z;
        internal Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3d operator *(Vector3d value, double scale) { return new Vector3d(value.X * scale, value.Y * scale, value.Z * scale); }
        internal double Dot(Vector3d other) { return X * other.X + Y * other.Y + Z * other.Z; }
        /// <summary>
        /// Standard right-handed cross product: (1,0,0) × (0,1,0) = (0,0,1).
        /// </summary>
        internal Vector3d Cross(Vector3d other) { return new Vector3d(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X); }
        internal double Length { get { return Math.Sqrt(Dot(this)); } }
        /// <summary>
        /// Throws when the length is at or below epsilon; otherwise it scales to length 1, for
        /// example (3,4,0) → (0.6,0.8,0).
        /// </summary>
        internal Vector3d Unit(double epsilon)
        { double length = Length; if (length <= epsilon) throw new ArgumentException("Vector is degenerate."); return this * (1d / length); }
    }
    internal struct Line3d
    {
        internal readonly Vector3d Start, End;
        internal Line3d(Vector3d start, Vector3d end) { Start = start; End = end; }
    }
    internal sealed class PlaneEquation
    {
        internal readonly Vector3d Origin, Normal;
        /// <summary>
        /// The normal is normalised at construction, so SignedDistance returns a true distance, and
        /// a degenerate normal fails here instead of later.
        /// </summary>
        internal PlaneEquation(Vector3d origin, Vector3d normal, double epsilon)
        { Origin = origin; Normal = normal.Unit(epsilon); }
        /// <summary>
        /// Positive on the side the normal points to. With origin (0,0,0) and normal (0,0,2),
        /// normalised to (0,0,1), the point (1,1,3) gives 3.
        /// </summary>
        internal double SignedDistance(Vector3d point) { return (point - Origin).Dot(Normal); }
    }
    internal sealed class FaceDistanceResult
    {
        public FaceDistanceResult()
        {
        }

        internal AlignmentState State;
        internal double Minimum, Maximum, MaximumAbsolute, TiltRadians;
        internal int RelevantFaceCount;
        internal string Reason;
    }
    internal sealed class FaceCandidateData
    {
        public FaceCandidateData()
        {
        }

        internal int Index;
        internal Vector3d Origin;
        internal Vector3d Normal;
        internal double Area;
        internal IList<Vector3d> Boundary;
        internal bool HasUnsupportedCurvedBoundary;
    }
    internal sealed class RelevantFaceSelection
    {
        public RelevantFaceSelection()
        {
        }

        internal readonly List<int> Indices = new List<int>();
        internal string Reason;
        /// <summary>
        /// An empty index list counts as ambiguous, so a selection with no relevant faces is never
        /// treated as usable.
        /// </summary>
        internal bool IsAmbiguous { get { return Indices.Count == 0; } }
    }

    internal static class InspectionOwnership
    {
        internal const string ToolIdentity = "ZENTANOR.PlaneAlignmentCheck.InspectionView/v1";
        /// <summary>
        /// Every condition must hold: exact tool identity, a parseable non-empty session GUID, and
        /// a non-blank recorded view id that equals the actual one ordinally. Two blank ids
        /// therefore fail even though they are equal.
        /// </summary>
        internal static bool IsExactOwner(string toolIdentity, string sessionId,
            string recordedViewUniqueId, string actualViewUniqueId)
        {
            System.Guid session;
            return string.Equals(toolIdentity, ToolIdentity, StringComparison.Ordinal)
                && System.Guid.TryParse(sessionId, out session)
                && session != System.Guid.Empty
                && !string.IsNullOrWhiteSpace(recordedViewUniqueId)
                && string.Equals(recordedViewUniqueId, actualViewUniqueId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Tracks repeated cleanup attempts, and only a successful outcome allows a replacement to
    /// start.
    /// </summary>
    internal sealed class CleanupLifecycle
    {
        internal bool Complete { get; private set; }
        internal int Attempts { get; private set; }
        internal string LastFailure { get; private set; }
        /// <summary>
        /// False until a success is recorded; a later failed attempt turns it off again.
        /// </summary>
        internal bool CanStartReplacement { get { return Complete; } }
        internal void Record(CleanupAttemptOutcome outcome, string detail)
        {
            // Every call counts as an attempt. A failure stores the detail text, or the outcome
            // name when the detail is blank, and a success clears it.
            Attempts++;
            if (outcome == CleanupAttemptOutcome.VerifiedRemoved || outcome == CleanupAttemptOutcome.DocumentClosed)
            { Complete = true; LastFailure = null; }
            else { Complete = false; LastFailure = string.IsNullOrWhiteSpace(detail) ? outcome.ToString() : detail; }
        }
    }
}
