/*
 * Three Windows Forms pieces for Smart Insulation: a dialog that picks a corner connection and
 * fillet radius, a control that paints a sample run of an insulation type, and a dialog that edits
 * a type definition with that control as its live preview. Each dialog builds its result object
 * only when its confirm button is clicked and exposes it through a property with a private setter,
 * so callers should read it only after an OK result. The editor rebuilds a definition from its
 * inputs on every change and hands it to the preview, which runs the recipe planners and draws the
 * geometry with dimension annotations. Both forms position their controls by hand on Layout and
 * Shown, leaving room for a control named "versionFooter" when one exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Modal dialog for joining two runs at a corner; JoinOptions stays null unless Join is
    /// clicked, so Cancel, Esc or closing the window leaves it unset.
    /// </summary>
    internal sealed class SmartInsulationJoinForm : Form
    {
        private readonly Label title = new Label
        {
            Name = "joinTitle",
            Text = "Join Corners"
        };
        private readonly Label shapeLabel = new Label
        {
            Name = "joinShapeLabel",
            Text = "Connection"
        };
        private readonly ComboBox shape = new ComboBox
        {
            Name = "joinShape",
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        private readonly Label radiusLabel = new Label
        {
            Name = "joinRadiusLabel",
            Text = "Radius (mm)"
        };
        /// <summary>
        /// Accepts 1 to 100000 mm with one decimal place and starts at 100 mm when no initial
        /// options are given.
        /// </summary>
        private readonly NumericUpDown radius = new NumericUpDown
        {
            Name = "joinRadius",
            Minimum = 1,
            Maximum = 100000,
            DecimalPlaces = 1,
            Value = 100M
        };
        private readonly Label note = new Label
        {
            Name = "joinNote",
            Text = "Uses two preselected insulation runs. Otherwise, pick the first run and then the second in Revit. Esc cancels without changing either run."
        };
        private readonly Button join = new Button
        {
            Name = "joinConfirm",
            Text = "Join",
            UseCompatibleTextRendering = true
        };
        private readonly Button cancel = new Button
        {
            Name = "joinCancel",
            Text = "Cancel",
            UseCompatibleTextRendering = true
        };

        /// <summary>
        /// initial may be null; the dialog then opens on Sharp Corner with the 100 mm default
        /// radius.
        /// </summary>
        public SmartInsulationJoinForm(InsulationDrawOptions initial)
        {
            Text = "ZENTANOR | Smart Insulation | Join Corners";
            ClientSize = new Size(560, 350);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, "Smart Insulation | Join Corners");
            shape.Items.AddRange(new object[] { "Sharp Corner", "Fillet" });
            // Index 1 ("Fillet") maps to InsulationCorner.Round; any other corner value in
            // initial, Automatic included, opens as Sharp Corner.
            shape.SelectedIndex = initial != null && initial.Corner == InsulationCorner.Round ? 1 : 0;
            if (initial != null)
            {
                // Clamped before assignment because NumericUpDown throws
                // ArgumentOutOfRangeException for values outside Minimum..Maximum; for example a
                // stored 0.2 mm shows as 1 and 250000 mm as 100000.
                radius.Value = Math.Max(radius.Minimum, Math.Min(radius.Maximum, (decimal)initial.RadiusMillimeters));
            }
            // The radius only matters for a fillet, so its enabled state follows the selection
            // both now and on every later change.
            radius.Enabled = shape.SelectedIndex == 1;
            shape.SelectedIndexChanged += (_, __) => radius.Enabled = shape.SelectedIndex == 1;
            join.Click += delegate
            {
                // Only Corner and RadiusMillimeters are set; every other member keeps what the
                // parameterless constructor gives. The radius is passed even for a sharp corner,
                // although the input is disabled then.
                JoinOptions = new InsulationDrawOptions
                {
                    Corner = shape.SelectedIndex == 1 ? InsulationCorner.Round : InsulationCorner.Square,
                    RadiusMillimeters = (double)radius.Value
                };
                DialogResult = DialogResult.OK;
                Close();
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[] { title, shapeLabel, shape, radiusLabel, radius, note, join, cancel });
            // Enter triggers Join and Esc triggers Cancel through these form properties.
            AcceptButton = join;
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.StyleSectionTitle(shapeLabel);
            ZalnetraUi.StyleSectionTitle(radiusLabel);
            ZalnetraUi.StyleNote(note);
            ZalnetraUi.AddVersionFooter(this, SmartInsulationReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, new Size(520, 350));
            // Arranging on Layout, on Shown and once right away keeps positions correct for the
            // first paint and after every resize.
            Layout += delegate { Arrange(); };
            Shown += delegate { Arrange(); };
            Arrange();
        }

        public InsulationDrawOptions JoinOptions
        {
            get;
            private set;
        }

        /// <summary>
        /// Uses a 28 px margin on each side, so w is the content width; inputs start at x 160. At
        /// the default 560 px width, w is 504 and the combo box is 372 px wide, ending at x 532,
        /// which is 28 px from the edge.
        /// </summary>
        private void Arrange()
        {
            int w = ClientSize.Width - 56;
            title.SetBounds(28, 22, w, 34);
            shapeLabel.SetBounds(28, 74, 122, 26);
            shape.SetBounds(160, 70, w - 132, 32);
            radiusLabel.SetBounds(28, 116, 122, 26);
            radius.SetBounds(160, 112, w - 132, 32);
            note.SetBounds(28, 154, w, 70);
            Control version = Controls["versionFooter"];
            // Buttons sit 14 px above the footer, or 28 px above the bottom edge when there is
            // none, and then move up 38 px for their 32 px height. With no footer and a 350 px
            // height, buttonTop is 350 - 28 - 38 = 284.
            int buttonTop = (version == null ? ClientSize.Height - 28 : version.Top - 14) - 38;
            cancel.SetBounds(ClientSize.Width - 148, buttonTop, 120, 32);
            // Join goes 130 px left of Cancel; with both 120 px wide this leaves a 10 px gap.
            join.SetBounds(cancel.Left - 130, buttonTop, 120, 32);
        }
    }

    /// <summary>
    /// Paints a sample L-shaped run for one type definition under the current draw options, with a
    /// width dimension and a one-repeat dimension.
    /// </summary>
    internal sealed class SmartInsulationPreviewControl : Control
    {
        private SmartInsulationTypeDefinition definition;
        /// <summary>
        /// Never null: the setter replaces null with defaults and stores value.Copy() rather than
        /// the caller's instance.
        /// </summary>
        private InsulationDrawOptions drawOptions = new InsulationDrawOptions();

        public InsulationDrawOptions DrawOptions
        {
            get { return drawOptions; }
            set { drawOptions = value == null ? new InsulationDrawOptions() : value.Copy(); Invalidate(); }
        }

        public SmartInsulationPreviewControl()
        {
            Name = "typePreview";
            // Double buffering plus ResizeRedraw makes every resize repaint the whole control
            // without flicker, since the scale depends on the size.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public SmartInsulationTypeDefinition Definition
        {
            get { return definition; }
            set { definition = value; Invalidate(); }
        }

        /// <summary>
        /// Fills and borders the background, picks leg lengths and a scale from the definition,
        /// plans the pattern along a three-point path, then draws the geometry, the dimensions and
        /// a dashed centre line.
        /// </summary>
        protected override void OnPaint(PaintEventArgs args)
        {
            base.OnPaint(args);
            args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            args.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle outer = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (SolidBrush background = new SolidBrush(ZalnetraUi.PanelBackground))
            {
                args.Graphics.FillRectangle(background, outer);
            }
            using (Pen border = new Pen(ZalnetraUi.BorderStrong))
            {
                args.Graphics.DrawRectangle(border, outer);
            }
            // With no definition, or a control smaller than 180 by 130 px, only the empty panel is
            // shown.
            if (definition == null || Width < 180 || Height < 130)
            {
                return;
            }

            // Density is stored per metre, so it is divided by 1000 to give repeats per
            // millimetre.
            double sample = definition.WidthMillimeters;
            double densityMillimeters = definition.DensityPerMeter / 1000.0;
            // The horizontal leg spans at least eight repeats or ten widths. For example, width 50
            // and density 10/m give 0.01 per mm, so max(800, 500) = 800 mm, and the vertical leg
            // is 100 mm.
            double pathX = Math.Max(8.0 / densityMillimeters, sample * 10.0);
            double pathY = sample * 2.0;
            // Any location other than Centered gets a taller vertical leg of four widths.
            if (drawOptions.Location != InsulationLocation.Centered)
            {
                pathY = sample * 4.0;
            }
            // For a fillet, both legs are at least three radii long.
            if (drawOptions.Corner == InsulationCorner.Round)
            {
                pathX = Math.Max(pathX, drawOptions.RadiusMillimeters * 3.0);
                pathY = Math.Max(pathY, drawOptions.RadiusMillimeters * 3.0);
            }
            // Margins are 78 px left, 36 px right, 36 px top and 76 px bottom (room for the repeat
            // dimension); one width is added to each extent so the band fits. For a 600 by 400
            // control with pathX 800, pathY 100 and width 50: min(486 / 850, 288 / 150) ≈ 0.572.
            double scale = Math.Min((Width - 78.0 - 36.0) / (pathX + sample), (Height - 36.0 - 76.0) / (pathY + sample));
            if (scale <= 0.0)
            {
                return;
            }
            // Chosen so that the top of the vertical leg plus half a width lands at y 36; model y
            // = 0 maps to this baseline.
            float originY = (float)(36.0 + (pathY + sample / 2.0) * scale);
            IList<InsulationPoint2> path = new InsulationPoint2[]
            {
                new InsulationPoint2(0.0, 0.0),
                new InsulationPoint2(pathX, 0.0),
                new InsulationPoint2(pathX, pathY)
            };
            // When the RGB bits are all zero (black at any alpha), the theme's primary text colour
            // is used so the pattern stays visible on the panel.
            Color geometry = (definition.ColorArgb & 0x00FFFFFF) == 0
                ? ZalnetraUi.TextPrimary
                : Color.FromArgb(definition.ColorArgb);
            // Converts model millimetres to pixels and flips Y, because screen Y grows downward.
            Func<InsulationPoint2, PointF> point = delegate(InsulationPoint2 value)
            {
                return new PointF(
                    (float)(78.0 + value.X * scale),
                    (float)(originY - value.Y * scale));
            };

            // An ArgumentException thrown while planning or drawing is shown as wrapped text
            // inside the panel instead of propagating out of OnPaint.
            try
            {
                // The sample path becomes a one-part recipe whose library holds only this
                // definition, so the planners see exactly what the editor shows.
                SmartInsulationRecipe recipe = new SmartInsulationRecipe();
                recipe.Parts.Add(new InsulationRecipePart
                {
                    TypeId = definition.Id,
                    Path = path,
                    Options = drawOptions.Copy()
                });
                SmartInsulationRecipeProfile profile = new SmartInsulationRecipeProfile(
                    recipe,
                    new SmartInsulationTypeLibrary(new SmartInsulationTypeDefinition[] { definition }, definition.Id),
                    1.0);
                if (definition.Mode == SmartInsulationMode.Thermal)
                {
                    // Centered runs with Automatic corners go straight to the thermal planner with
                    // the width and per-mm density; every other combination goes through the
                    // recipe profile. Either way, the points are drawn as one open polyline.
                    IList<InsulationPoint2> loops = drawOptions.Location == InsulationLocation.Centered && drawOptions.Corner == InsulationCorner.Automatic
                        ? SmartInsulationThermalPlanner.Create(path, sample, densityMillimeters)
                        : SmartInsulationRecipePlanner.Thermal(profile);
                    PointF[] geometryPoints = new PointF[loops.Count];
                    for (int index = 0; index < geometryPoints.Length; index++)
                    {
                        geometryPoints[index] = point(loops[index]);
                    }
                    using (Pen pen = new Pen(geometry, 1f))
                    {
                        args.Graphics.DrawLines(pen, geometryPoints);
                    }
                }
                else
                {
                    // Each loop in the ribbon plan becomes a polygon in one path. With the
                    // Alternate fill mode, areas covered an even number of times stay unfilled;
                    // the outlines are stroked afterwards.
                    WaterproofRibbonPlan plan = SmartInsulationRecipePlanner.Waterproof(profile, 0.3);
                    using (SolidBrush brush = new SolidBrush(geometry))
                    using (GraphicsPath ribbon = new GraphicsPath(FillMode.Alternate))
                    {
                        foreach (InsulationLoop2 loop in plan.Loops)
                        {
                            PointF[] dash = new PointF[loop.Points.Count];
                            for (int index = 0; index < dash.Length; index++)
                            {
                                dash[index] = point(loop.Points[index]);
                            }
                            ribbon.AddPolygon(dash);
                        }
                        args.Graphics.FillPath(brush, ribbon);
                        using (Pen pen = new Pen(geometry, 1f))
                        {
                            args.Graphics.DrawPath(pen, ribbon);
                        }
                    }
                }
                // Thermal counts end on a half repeat, waterproof counts are whole. Math.Round
                // rounds halves to even: for a length of 900 mm at 0.01/mm, thermal gives
                // round(8.5) = 8, so 8.5 repeats and a pitch of about 105.9 mm, while waterproof
                // gives 9 repeats of 100 mm.
                double length = profile.Length;
                double repeatCount = definition.Mode == SmartInsulationMode.Thermal
                    ? Math.Max(1.0, Math.Round(length * densityMillimeters - 0.5)) + 0.5
                    : Math.Max(1.0, Math.Round(length * densityMillimeters));
                double actualPitch = length / repeatCount;
                // The width dimension is shifted from the path by the location's integer value
                // times half a width, so top and bottom mark the band edges on the horizontal leg.
                double geometryOffset = (int)drawOptions.Location * sample * 0.5;
                DrawDimensions(
                    args.Graphics,
                    78,
                    (int)(originY - (geometryOffset + sample / 2.0) * scale),
                    (int)(originY - (geometryOffset - sample / 2.0) * scale),
                    (float)(actualPitch * scale),
                    actualPitch);
                // The dashed path is drawn last so it stays visible over the filled geometry.
                using (Pen pathPen = new Pen(ZalnetraUi.TextMuted, 1f))
                {
                    pathPen.DashStyle = DashStyle.Dash;
                    args.Graphics.DrawLines(pathPen, new[] { point(path[0]), point(path[1]), point(path[2]) });
                }
            }
            catch (ArgumentException exception)
            {
                using (SolidBrush text = new SolidBrush(ZalnetraUi.TextPrimary))
                {
                    args.Graphics.DrawString(
                        exception.Message,
                        Font,
                        text,
                        new RectangleF(28f, 28f, Width - 56, Height - 56));
                }
            }
        }


        /// <summary>
        /// Draws the width dimension as a vertical line at x 42, with extension lines stopping 8 px
        /// short of the geometry and a label rotated to read upward at x 18. The repeat dimension
        /// is drawn 32 px below the bottom edge, starting at geometryLeft and spanning pitchPixels.
        /// </summary>
        private void DrawDimensions(Graphics graphics, int geometryLeft, int top, int bottom, float pitchPixels, double actualPitch)
        {
            using (Pen line = new Pen(ZalnetraUi.TextMuted, 1f))
            using (SolidBrush brush = new SolidBrush(ZalnetraUi.TextMuted))
            using (Font font = ZalnetraUi.CreateTextFont(10f))
            {
                int lineX = 42;
                graphics.DrawLine(line, lineX, top, lineX, bottom);
                graphics.DrawLine(line, lineX, top, geometryLeft - 8, top);
                graphics.DrawLine(line, lineX, bottom, geometryLeft - 8, bottom);
                DrawArrow(graphics, line, lineX, top, false, true);
                DrawArrow(graphics, line, lineX, bottom, false, false);
                string widthText = definition.WidthMillimeters.ToString("0.#") + " mm";
                SizeF widthSize = graphics.MeasureString(widthText, font);
                // After rotation, the text's width becomes its vertical extent, so its centre is
                // clamped to keep the label at least 8 px inside the top and bottom edges.
                float centerY = Math.Max(8f + widthSize.Width / 2f, Math.Min(Height - 8f - widthSize.Width / 2f, (top + bottom) / 2.0f));
                // Saving and restoring the graphics state keeps the translate and rotate from
                // affecting the horizontal dimension drawn next.
                GraphicsState state = graphics.Save();
                graphics.TranslateTransform(18f, centerY);
                graphics.RotateTransform(-90f);
                graphics.DrawString(widthText, font, brush, -widthSize.Width / 2f, -widthSize.Height / 2f);
                graphics.Restore(state);

                float bandY = bottom + 32f;
                float right = geometryLeft + pitchPixels;
                graphics.DrawLine(line, geometryLeft, bottom + 8f, geometryLeft, bandY);
                graphics.DrawLine(line, right, bottom + 8f, right, bandY);
                graphics.DrawLine(line, geometryLeft, bandY, right, bandY);
                DrawArrow(graphics, line, geometryLeft, bandY, true, true);
                DrawArrow(graphics, line, right, bandY, true, false);
                string repeatText = "1 repeat = " + actualPitch.ToString("0.#") + " mm";
                SizeF repeatSize = graphics.MeasureString(repeatText, font);
                // The label is centred under the repeat span but kept at least 8 px inside both
                // control edges.
                float repeatX = Math.Max(8f, Math.Min(Width - 8f - repeatSize.Width, geometryLeft + (pitchPixels - repeatSize.Width) / 2f));
                graphics.DrawString(repeatText, font, brush, repeatX, bandY + 3f);
            }
        }

        /// <summary>
        /// Draws an arrowhead as two 5 px strokes spread 3 px to each side; positive sends the
        /// strokes toward increasing coordinates, so the tip points toward decreasing ones (for
        /// example, up at the top end or left at the left end).
        /// </summary>
        private static void DrawArrow(Graphics graphics, Pen pen, float x, float y, bool horizontal, bool positive)
        {
            if (horizontal)
            {
                float direction = positive ? 1f : -1f;
                graphics.DrawLine(pen, x, y, x + direction * 5f, y - 3f);
                graphics.DrawLine(pen, x, y, x + direction * 5f, y + 3f);
            }
            else
            {
                float direction = positive ? 1f : -1f;
                graphics.DrawLine(pen, x, y, x - 3f, y + direction * 5f);
                graphics.DrawLine(pen, x, y, x + 3f, y + direction * 5f);
            }
        }
    }

    /// <summary>
    /// Edits one insulation type; EditedDefinition is set only by a successful Apply, keeps the
    /// original Id and is otherwise null.
    /// </summary>
    internal sealed class SmartInsulationTypeEditorForm : Form
    {
        private const int Outer = 28;
        /// <summary>
        /// Copied from the input definition and reused for every preview and for the result, so
        /// editing never changes the type's Id.
        /// </summary>
        private readonly string typeId;
        private readonly Label titleLabel;
        private readonly Label nameLabel;
        private readonly TextBox nameInput;
        private readonly Label shapeLabel;
        private readonly RadioButton waterproofRadio;
        private readonly RadioButton thermalRadio;
        private readonly Label widthLabel;
        private readonly NumericUpDown widthInput;
        private readonly Label widthUnitLabel;
        private readonly Label densityLabel;
        private readonly NumericUpDown densityInput;
        private readonly Label densityUnitLabel;
        private readonly Label colorLabel;
        private readonly Button colorButton;
        private readonly Panel colorSwatch;
        private readonly Label definitionNote;
        private readonly SmartInsulationPreviewControl preview;
        private readonly Button applyButton;
        private readonly Button cancelButton;
        /// <summary>
        /// Kept separate from the swatch so a cancelled colour dialog leaves both unchanged.
        /// </summary>
        private Color selectedColor;

        /// <summary>
        /// Throws ArgumentNullException for a null definition; unlike the join dialog, there is no
        /// default to fall back on.
        /// </summary>
        public SmartInsulationTypeEditorForm(SmartInsulationTypeDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException("definition");
            }
            typeId = definition.Id;
            Text = "ZENTANOR | Smart Insulation | Edit Type";
            ClientSize = new Size(700, 600);
            MinimumSize = new Size(620, 550);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ZalnetraUi.ConfigureToolForm(this, "Smart Insulation | Edit Type");

            titleLabel = NewLabel("Edit Insulation Type", "editorTitle");
            nameLabel = NewLabel("Type name", "editorNameLabel");
            nameInput = new TextBox { Name = "editorNameInput", Text = definition.Name };
            shapeLabel = NewLabel("Pattern shape", "editorShapeLabel");
            waterproofRadio = NewRadio(
                "Dashed ribbon",
                "editorWaterproofMode",
                definition.Mode == SmartInsulationMode.Waterproofing);
            thermalRadio = NewRadio(
                "Thermal loops",
                "editorThermalMode",
                definition.Mode == SmartInsulationMode.Thermal);
            widthLabel = NewLabel("Width", "editorWidthLabel");
            // The width is clamped into the input's 1 to 1000 mm range before assignment, since
            // NumericUpDown rejects values outside it.
            widthInput = new NumericUpDown
            {
                Name = "editorWidthInput",
                DecimalPlaces = 1,
                Minimum = 1M,
                Maximum = 1000M,
                Increment = 5M,
                Value = Clamp((decimal)definition.WidthMillimeters, 1M, 1000M)
            };
            widthUnitLabel = NewLabel("mm", "editorWidthUnit");
            densityLabel = NewLabel("Density", "editorDensityLabel");
            // The density is clamped into the input's 0.5 to 100 per metre range for the same
            // reason.
            densityInput = new NumericUpDown
            {
                Name = "editorDensityInput",
                DecimalPlaces = 1,
                Minimum = 0.5M,
                Maximum = 100M,
                Increment = 0.5M,
                Value = Clamp((decimal)definition.DensityPerMeter, 0.5M, 100M)
            };
            densityUnitLabel = NewLabel("repeats / m", "editorDensityUnit");
            colorLabel = NewLabel("Color", "editorColorLabel");
            // Color.FromArgb keeps the stored alpha, and ToArgb later writes back the same packed
            // value.
            selectedColor = Color.FromArgb(definition.ColorArgb);
            colorButton = NewButton("Choose Color", "editorColorButton");
            colorSwatch = new Panel { Name = "editorColorSwatch", BackColor = selectedColor };
            definitionNote = NewLabel(
                "Thermal: one repeat is one batt loop. Waterproof: one repeat is an equal dash and gap.",
                "editorDefinitionNote");
            preview = new SmartInsulationPreviewControl { Name = "editorPreview" };
            applyButton = NewButton("Apply", "editorApplyButton");
            cancelButton = NewButton("Cancel", "editorCancelButton");

            Controls.AddRange(new Control[]
            {
                titleLabel,
                nameLabel, nameInput,
                shapeLabel, waterproofRadio, thermalRadio,
                widthLabel, widthInput, widthUnitLabel,
                densityLabel, densityInput, densityUnitLabel,
                colorLabel, colorButton, colorSwatch,
                definitionNote,
                preview, applyButton, cancelButton
            });
            // Every input change rebuilds the preview definition, so the preview always matches
            // the current inputs.
            waterproofRadio.CheckedChanged += delegate { UpdatePreview(); };
            thermalRadio.CheckedChanged += delegate { UpdatePreview(); };
            nameInput.TextChanged += delegate { UpdatePreview(); };
            widthInput.ValueChanged += delegate { UpdatePreview(); };
            densityInput.ValueChanged += delegate { UpdatePreview(); };
            colorButton.Click += ChooseColor;
            applyButton.Click += Apply;
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            AcceptButton = applyButton;
            CancelButton = cancelButton;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(titleLabel);
            ZalnetraUi.StyleSectionTitle(nameLabel);
            ZalnetraUi.StyleSectionTitle(shapeLabel);
            ZalnetraUi.StyleSectionTitle(widthLabel);
            ZalnetraUi.StyleSectionTitle(densityLabel);
            ZalnetraUi.StyleSectionTitle(colorLabel);
            ZalnetraUi.StyleNote(widthUnitLabel);
            ZalnetraUi.StyleNote(densityUnitLabel);
            ZalnetraUi.StyleNote(definitionNote);
            ZalnetraUi.AddVersionFooter(this, SmartInsulationReleaseInfo.Current);
            ZalnetraUi.EnableResponsiveForm(this, new Size(620, 550));
            Layout += delegate { ArrangeControls(); };
            Shown += delegate { ArrangeControls(); };
            // Building the preview before the first layout means it has a definition from the
            // start.
            UpdatePreview();
            ArrangeControls();
        }

        public SmartInsulationTypeDefinition EditedDefinition
        {
            get;
            private set;
        }

        /// <summary>
        /// A blank name is replaced with a placeholder here so the preview can still draw, whereas
        /// Apply rejects a blank name. Whenever the waterproof radio is not checked, the mode is
        /// Thermal.
        /// </summary>
        private void UpdatePreview()
        {
            preview.Definition = new SmartInsulationTypeDefinition(
                typeId,
                string.IsNullOrWhiteSpace(nameInput.Text) ? "Insulation Type" : nameInput.Text.Trim(),
                waterproofRadio.Checked ? SmartInsulationMode.Waterproofing : SmartInsulationMode.Thermal,
                (double)widthInput.Value,
                (double)densityInput.Value,
                selectedColor.ToArgb());
        }

        /// <summary>
        /// A Cancel result returns early and keeps the previous colour; the finally block disposes
        /// the dialog on every path.
        /// </summary>
        private void ChooseColor(object sender, EventArgs args)
        {
            ColorDialog dialog = new ColorDialog { Color = selectedColor, FullOpen = true };
            try
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                selectedColor = dialog.Color;
                colorSwatch.BackColor = selectedColor;
                UpdatePreview();
            }
            finally
            {
                dialog.Dispose();
            }
        }

        /// <summary>
        /// Rejects a name that is empty after trimming: a message is shown and the form stays open
        /// with EditedDefinition unchanged. Otherwise it builds the result from the same inputs the
        /// preview uses.
        /// </summary>
        private void Apply(object sender, EventArgs args)
        {
            string name = (nameInput.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                ZalnetraUi.ShowMessage(
                    this,
                    "Smart Insulation",
                    "Type Name Required",
                    "Enter a name for this insulation type.",
                    MessageBoxIcon.Information);
                return;
            }
            EditedDefinition = new SmartInsulationTypeDefinition(
                typeId,
                name,
                waterproofRadio.Checked ? SmartInsulationMode.Waterproofing : SmartInsulationMode.Thermal,
                (double)widthInput.Value,
                (double)densityInput.Value,
                selectedColor.ToArgb());
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Rows are fixed 40 to 42 px apart, with inputs at x 160. The preview runs from y 312 down
        /// to 16 px above the buttons and is at least 120 px tall; with a 600 px height and no
        /// footer, buttonTop is 534 and the preview is 206 px tall.
        /// </summary>
        private void ArrangeControls()
        {
            Control footer = Controls["versionFooter"];
            int bottom = footer == null ? ClientSize.Height - Outer : footer.Top - 14;
            // Kept at 100 px or more so narrow windows never produce negative widths.
            int contentWidth = Math.Max(100, ClientSize.Width - Outer * 2);
            int left = 160;
            titleLabel.SetBounds(Outer, 22, contentWidth, 34);
            nameLabel.SetBounds(Outer, 72, 120, 26);
            // The name box is never narrower than 180 px, even if it then runs past the right
            // margin.
            nameInput.SetBounds(left, 70, Math.Max(180, contentWidth - 132), 30);
            shapeLabel.SetBounds(Outer, 114, 120, 26);
            waterproofRadio.SetBounds(left, 112, 156, 28);
            thermalRadio.SetBounds(left + 166, 112, 156, 28);
            widthLabel.SetBounds(Outer, 156, 120, 26);
            widthInput.SetBounds(left, 154, 130, 28);
            widthUnitLabel.SetBounds(left + 140, 157, 60, 24);
            densityLabel.SetBounds(Outer, 196, 120, 26);
            densityInput.SetBounds(left, 194, 130, 28);
            densityUnitLabel.SetBounds(left + 140, 197, 120, 24);
            colorLabel.SetBounds(Outer, 236, 120, 26);
            colorButton.SetBounds(left, 234, 130, 30);
            colorSwatch.SetBounds(left + 140, 238, 54, 22);
            definitionNote.SetBounds(Outer, 276, contentWidth, 28);

            int buttonTop = bottom - 38;
            preview.SetBounds(Outer, 312, contentWidth, Math.Max(120, buttonTop - 328));
            cancelButton.SetBounds(ClientSize.Width - Outer - 96, buttonTop, 96, 32);
            applyButton.SetBounds(cancelButton.Left - 106, buttonTop, 96, 32);
        }

        /// <summary>
        /// Raises a value below minimum to minimum and lowers one above maximum to maximum; for
        /// example, Clamp(0.2, 0.5, 100) returns 0.5.
        /// </summary>
        private static decimal Clamp(decimal value, decimal minimum, decimal maximum)
        {
            return Math.Min(maximum, Math.Max(minimum, value));
        }

        private static Label NewLabel(string text, string name)
        {
            return new Label { Text = text, Name = name, AutoSize = false };
        }

        private static RadioButton NewRadio(string text, string name, bool value)
        {
            return new RadioButton { Text = text, Name = name, Checked = value, AutoSize = false };
        }

        private static Button NewButton(string text, string name)
        {
            return new Button { Text = text, Name = name, UseCompatibleTextRendering = true };
        }
    }
}
