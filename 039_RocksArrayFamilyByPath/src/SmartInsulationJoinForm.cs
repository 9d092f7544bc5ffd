/*
 * Shows a modal dialog for choosing a sharp or filleted corner, and a fillet radius, for joining
 * two insulation runs. The constructor seeds both inputs from an optional InsulationDrawOptions,
 * wires the events and applies the shared ZalnetraUi styling. Arrange then places every control
 * from the current client size. When Join is clicked, the dialog builds JoinOptions and closes
 * with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    // Dialog for choosing how two insulation runs are joined.
    internal sealed class SmartInsulationJoinForm : Form
    {
        private readonly Label title = new Label{ Name="joinTitle", Text="Join Corners" };
        private readonly Label shapeLabel = new Label{ Name="joinShapeLabel", Text="Connection" };
        private readonly ComboBox shape = new ComboBox{ Name="joinShape", DropDownStyle=ComboBoxStyle.DropDownList };
        private readonly Label radiusLabel = new Label{ Name="joinRadiusLabel", Text="Radius (mm)" };
        private readonly NumericUpDown radius = new NumericUpDown{ Name="joinRadius", Minimum=1, Maximum=100000, DecimalPlaces=1, Value=100 };
        private readonly Label note = new Label{ Name="joinNote", Text="Uses two preselected insulation runs. Otherwise, pick the first run and then the second in Revit. Esc cancels without changing either run." };
        private readonly Button join = new Button{ Name="joinConfirm", Text="Join", UseCompatibleTextRendering=true };
        private readonly Button cancel = new Button{ Name="joinCancel", Text="Cancel", UseCompatibleTextRendering=true };
        public SmartInsulationJoinForm(InsulationDrawOptions initial)
        {
            Text="ZENTANOR | Smart Insulation | Join Corners"; ClientSize=new Size(560,350); StartPosition=FormStartPosition.CenterParent; MinimizeBox=false;
            ZalnetraUi.ConfigureToolForm(this, "Smart Insulation | Join Corners");
            // Fillet (index 1) is preselected only when initial options exist and ask for a Round
            // corner; null input falls back to Sharp Corner.
            shape.Items.AddRange(new Object[]{"Sharp Corner","Fillet"}); shape.SelectedIndex=initial != null && initial.Corner==InsulationCorner.Round ? 1 : 0;
            // The incoming radius is clamped into the spinner's 1–100000 range (for example 0
            // becomes 1), because assigning an out-of-range Value would throw. The Enabled
            // assignment runs whether or not initial is null.
            if(initial != null) radius.Value=Math.Max(radius.Minimum, Math.Min(radius.Maximum, (Decimal)initial.RadiusMillimeters)); radius.Enabled=shape.SelectedIndex==1;
            shape.SelectedIndexChanged += delegate{ radius.Enabled=shape.SelectedIndex==1; };
            // Only Corner and RadiusMillimeters are set, so every other option keeps its default.
            // The radius is stored even when Sharp Corner is chosen.
            join.Click += delegate{ JoinOptions=new InsulationDrawOptions{ Corner=shape.SelectedIndex==1 ? InsulationCorner.Round : InsulationCorner.Sharp, RadiusMillimeters=(Double)radius.Value }; DialogResult=DialogResult.OK; Close(); };
            cancel.Click += delegate{ DialogResult=DialogResult.Cancel; Close(); };
            Controls.AddRange(new Control[]{title,shapeLabel,shape,radiusLabel,radius,note,join,cancel}); AcceptButton=join; CancelButton=cancel;
            ZalnetraUi.ApplyFonts(this); ZalnetraUi.StyleToolTitle(title); ZalnetraUi.StyleSectionTitle(shapeLabel); ZalnetraUi.StyleSectionTitle(radiusLabel); ZalnetraUi.StyleNote(note);
            ZalnetraUi.AddVersionFooter(this, SmartInsulationReleaseInfo.Current); ZalnetraUi.EnableResponsiveForm(this, new Size(520,350));
            // Calling Arrange once here gives the controls bounds before the first Layout or Shown
            // event.
            Layout += delegate{ Arrange(); }; Shown += delegate{ Arrange(); }; Arrange();
        }
        /// <summary>
        /// Remains null unless Join was clicked, so callers should read it only after an OK result.
        /// </summary>
        public InsulationDrawOptions JoinOptions { get; private set; }
        private void Arrange()
        {
            // A 28 px margin sits on each side. The inputs start at x=160 with width-132, which
            // puts their right edge at ClientSize.Width-28, in line with the title.
            Int32 width = ClientSize.Width-56; title.SetBounds(28,22,width,34); shapeLabel.SetBounds(28,74,122,26); shape.SetBounds(160,70,width-132,32);
            radiusLabel.SetBounds(28,116,122,26); radius.SetBounds(160,112,width-132,32); note.SetBounds(28,154,width,70);
            // If a child named "versionFooter" exists, the button row sits 14 px above it.
            // Otherwise it sits 28 px above the bottom edge, and buttonTop leaves room for the 32
            // px button height.
            Control footer=Controls["versionFooter"]; Int32 footerTop=footer == null ? ClientSize.Height-28 : footer.Top-14; Int32 buttonTop=footerTop-38;
            cancel.SetBounds(ClientSize.Width-148,buttonTop,120,32); join.SetBounds(cancel.Left-130,buttonTop,120,32);
        }
    }
}
