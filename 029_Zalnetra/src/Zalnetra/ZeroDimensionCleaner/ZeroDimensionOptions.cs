/*
 * Shows the dimension cleaner's options dialog and remembers its choices between runs in an XML
 * file under the user's roaming application data folder. The constructor reads the stored scope,
 * action, gap and offset, and clamps them into the ranges the controls accept. It then adjusts the
 * scope to whether chains are already selected. The gap and offset fields are visible only while
 * the chosen action resolves text clashes. Clean writes the current values back before closing
 * with OK, and the read-only properties expose the controls' values as enums and millimetre
 * doubles.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Zalnetra.ZeroDimensionCleaner
{
    internal sealed class ZeroDimensionOptions : Form
    {
        private readonly ComboBox scope;
        private readonly ComboBox action;
        private readonly NumericUpDown gap;
        private readonly NumericUpDown offset;
        /// <summary>
        /// This per-user settings path is only created, folders included, when Clean is pressed.
        /// </summary>
        private static string PreferenceFile
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZALNETRA",
                    "ZeroDimensionCleaner",
                    "settings.xml");
            }
        }

        internal DimensionCleanScope Scope
        {
            // The cast depends on the combo items being listed in the same order as the enum's
            // numeric values.
            get { return (DimensionCleanScope)scope.SelectedIndex; }
        }

        internal DimensionCleanAction Action
        {
            get { return (DimensionCleanAction)action.SelectedIndex; }
        }

        internal double GapMillimetres
        {
            // The decimal control value is converted to double, and the control keeps it between 0
            // and 20 mm.
            get { return (double)gap.Value; }
        }

        internal double OffsetMillimetres
        {
            get { return (double)offset.Value; }
        }

        /// <summary>
        /// Uses the default per-user preference file; the second constructor takes any path, which
        /// it both reads on opening and writes on Clean.
        /// </summary>
        internal ZeroDimensionOptions(int preselectedCount)
            : this(preselectedCount, PreferenceFile)
        {
        }

        internal ZeroDimensionOptions(int preselectedCount, string preferenceFile)
        {
            ClientSize = new Size(650, 426);
            MinimumSize = new Size(620, 464);
            StartPosition = FormStartPosition.CenterScreen;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Dimension Cleaner | v0.2.2");

            Label title = new Label { Text = "Dimension Cleaner", Left = 28, Top = 24, Width = 594, Height = 30,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
            Controls.Add(title);
            Label note = new Label { Text = "Remove zero segments and arrange colliding dimension text outside tight chains.", Left = 28, Top = 64, Width = 594, Height = 42,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(note);
            Controls.Add(note);

            Controls.Add(new Label { Text = "Action", Left = 28, Top = 122, Width = 190, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            action = new ComboBox { Name = "action", Left = 234, Top = 122, Width = 388, Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            action.Items.AddRange(new object[] { "Remove zero segments", "Resolve text clashes", "Do both" });
            Controls.Add(action);
            Controls.Add(new Label { Text = "Selection", Left = 28, Top = 170, Width = 190, Height = 30, TextAlign = ContentAlignment.MiddleLeft });
            scope = new ComboBox { Left = 234, Top = 170, Width = 388, Height = 30,
                DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The scope is stored as its item index: 0 picks chains, 1 uses the preselection and 2
            // window-selects.
            scope.Items.AddRange(new object[] { "Pick dimension chains", "Use preselected chains (" + preselectedCount + ")", "Window-select dimension chains" });
            // These defaults apply when no preference file can be read: the first scope, both
            // actions, a 1 mm gap and a 2 mm offset.
            int storedScope = 0;
            int storedAction = (int)DimensionCleanAction.Both;
            decimal storedGap = 1M;
            decimal storedOffset = 2M;
            try
            {
                XmlDocument prior = new XmlDocument();
                // With no resolver, loading the file cannot pull in external resources.
                prior.XmlResolver = null;
                prior.Load(preferenceFile);
                XmlElement root = prior.DocumentElement;
                if (root != null)
                {
                    // A missing or unparsable attribute makes TryParse write 0 over the default.
                    // With no action attribute the action becomes index 0, and with no gap
                    // attribute the gap becomes 0 mm.
                    int.TryParse(root.GetAttribute("scope"), out storedScope);
                    int.TryParse(root.GetAttribute("action"), out storedAction);
                    decimal.TryParse(root.GetAttribute("gap"), NumberStyles.Number, CultureInfo.InvariantCulture, out storedGap);
                    decimal.TryParse(root.GetAttribute("offset"), NumberStyles.Number, CultureInfo.InvariantCulture, out storedOffset);
                }
            }
            catch { storedScope = 0; storedAction = (int)DimensionCleanAction.Both; storedGap = 1M; storedOffset = 2M; }
            // Out-of-range indices from an edited file fall back to a default, because assigning
            // them to SelectedIndex would throw.
            if (storedScope < 0 || storedScope > 2) storedScope = 0;
            if (storedAction < 0 || storedAction > 2) storedAction = (int)DimensionCleanAction.Both;
            action.SelectedIndex = storedAction;
            // Preselected chains override a stored pick choice, and with nothing preselected a
            // stored "use preselection" falls back to picking. Window select is kept either way.
            // Example: a stored 0 with 3 chains preselected becomes 1.
            if (preselectedCount > 0 && storedScope == 0) storedScope = 1;
            if (preselectedCount == 0 && storedScope == 1) storedScope = 0;
            scope.SelectedIndex = storedScope;
            Controls.Add(scope);

            Label gapLabel = new Label { Name = "gapLabel", Text = "Clear gap on sheet (mm)", Left = 28, Top = 218, Width = 190, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(gapLabel);
            // Minimum and Maximum are set before Value in the initializer, and the stored value is
            // clamped to 0–20, because NumericUpDown rejects a Value outside its range.
            gap = new NumericUpDown { Name = "gap", Left = 234, Top = 218, Width = 150, Height = 30, DecimalPlaces = 2, Minimum = 0M, Maximum = 20M, Increment = 0.25M, Value = Math.Max(0M, Math.Min(20M, storedGap)) };
            Controls.Add(gap);
            Label offsetLabel = new Label { Name = "offsetLabel", Text = "Offset from dimension line (mm)", Left = 28, Top = 266, Width = 190, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
            Controls.Add(offsetLabel);
            offset = new NumericUpDown { Name = "offset", Left = 234, Top = 266, Width = 150, Height = 30, DecimalPlaces = 2, Minimum = 0M, Maximum = 20M, Increment = 0.25M, Value = Math.Max(0M, Math.Min(20M, storedOffset)) };
            Controls.Add(offset);
            Label caution = new Label { Name = "clashNote", Text = "Clash cleanup alternates crowded values to the left and right, and validates the result before commit.", Left = 28, Top = 310, Width = 594, Height = 38,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleNote(caution);
            Controls.Add(caution);
            // Shows the gap, offset and their note only for the actions that move text.
            EventHandler updateActionFields = delegate
            {
                bool cleansText = Action == DimensionCleanAction.ResolveClashes || Action == DimensionCleanAction.Both;
                Control[] textControls = { gapLabel, gap, offsetLabel, offset, caution };
                foreach (Control control in textControls) control.Visible = cleansText;
            };
            action.SelectedIndexChanged += updateActionFields;
            // Called once directly, because the action was selected before this handler was
            // attached.
            updateActionFields(null, EventArgs.Empty);

            Button cancel = new Button { Text = "Cancel", Left = 398, Top = 362, Width = 104, Height = 36, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Controls.Add(cancel);
            Button clean = new Button { Name = "clean", Text = "Clean", Left = 518, Top = 362, Width = 104, Height = 36, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            clean.Click += delegate
            {
                try
                {
                    // Creates the settings folder chain if it is missing. Values are written in
                    // invariant culture to match the way they are read back.
                    Directory.CreateDirectory(Path.GetDirectoryName(preferenceFile));
                    XmlDocument document = new XmlDocument();
                    XmlElement root = document.CreateElement("dimensionCleaner");
                    root.SetAttribute("scope", scope.SelectedIndex.ToString(CultureInfo.InvariantCulture));
                    root.SetAttribute("action", action.SelectedIndex.ToString(CultureInfo.InvariantCulture));
                    root.SetAttribute("gap", gap.Value.ToString(CultureInfo.InvariantCulture));
                    root.SetAttribute("offset", offset.Value.ToString(CultureInfo.InvariantCulture));
                    document.AppendChild(root);
                    document.Save(preferenceFile);
                }
                catch { }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(clean);
            // Escape presses Cancel and Enter presses Clean.
            CancelButton = cancel;
            AcceptButton = clean;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
        }
    }
}
