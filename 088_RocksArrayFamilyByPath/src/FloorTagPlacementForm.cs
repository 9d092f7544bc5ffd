using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>A view, floor type or tag type offered by the tag-placement dialog.</summary>
    class FloorTagPlacementChoice
    {
        public FloorTagPlacementChoice(ElementId id, string name)
        {
            Id = id;
            Name = name;
        }
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The tag-placement dialog: the views to tag in, the floor types to tag, the tag type (or the
    /// packaged ZALNETRA floor tag family) and whether floors already tagged are left.
    /// </summary>
    class FloorTagPlacementForm : Form
    {
        readonly ZalnetraCheckedListBox viewList;
        readonly ZalnetraCheckedListBox floorTypeList;
        readonly CheckBox zalnetraTagCheckBox;
        readonly ComboBox tagTypeComboBox;
        readonly CheckBox skipExistingCheckBox;

        public FloorTagPlacementForm(IList<FloorTagPlacementChoice> views, IList<FloorTagPlacementChoice> floorTypes, IList<FloorTagPlacementChoice> tagTypes, FloorTagPlacementOptions savedOptions, ElementId activeViewId)
        {
            ClientSize = new Size(520, 560);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Floor Layers Tags");
            var title = new Label { Left = 28, Top = 24, Width = 464, Height = 30, Text = "Floor Tag Placement" };
            Controls.Add(title);
            Controls.Add(new Label { Left = 28, Top = 62, Width = 464, Height = 22, Text = "Views" });
            viewList = new ZalnetraCheckedListBox { Left = 28, Top = 86, Width = 464, Height = 130, CheckOnClick = true };
            Controls.Add(viewList);
            Controls.Add(new Label { Left = 28, Top = 226, Width = 464, Height = 22, Text = "Floor types" });
            floorTypeList = new ZalnetraCheckedListBox { Left = 28, Top = 250, Width = 464, Height = 110, CheckOnClick = true };
            Controls.Add(floorTypeList);
            zalnetraTagCheckBox = new CheckBox { Left = 28, Top = 372, Width = 464, Height = 24, Text = "Use ZALNETRA floor tag family", Checked = true };
            Controls.Add(zalnetraTagCheckBox);
            Controls.Add(new Label { Left = 28, Top = 404, Width = 120, Height = 24, Text = "Tag type", TextAlign = ContentAlignment.MiddleLeft });
            tagTypeComboBox = new ComboBox { Left = 148, Top = 404, Width = 344, DropDownStyle = ComboBoxStyle.DropDownList };
            Controls.Add(tagTypeComboBox);
            skipExistingCheckBox = new CheckBox { Left = 28, Top = 440, Width = 464, Height = 24, Text = "Skip floors already tagged in a view", Checked = true };
            Controls.Add(skipExistingCheckBox);

            FloorTagPlacementOptions options = savedOptions ?? new FloorTagPlacementOptions { UseZalnetraTagFamily = true, SkipExistingTags = true };
            foreach (var view in views ?? new FloorTagPlacementChoice[0])
                viewList.Items.Add(view, savedOptions == null ? view.Id == activeViewId : options.ViewIds.Contains(view.Id));
            foreach (var type in floorTypes ?? new FloorTagPlacementChoice[0])
                floorTypeList.Items.Add(type, savedOptions == null || options.FloorTypeIds.Contains(type.Id));
            foreach (var type in tagTypes ?? new FloorTagPlacementChoice[0])
            {
                tagTypeComboBox.Items.Add(type);
                if (type.Id == options.TagTypeId) tagTypeComboBox.SelectedItem = type;
            }
            if (tagTypeComboBox.SelectedIndex < 0 && tagTypeComboBox.Items.Count > 0) tagTypeComboBox.SelectedIndex = 0;
            zalnetraTagCheckBox.Checked = options.UseZalnetraTagFamily;
            skipExistingCheckBox.Checked = options.SkipExistingTags;
            zalnetraTagCheckBox.CheckedChanged += delegate { tagTypeComboBox.Enabled = !zalnetraTagCheckBox.Checked; };
            tagTypeComboBox.Enabled = !zalnetraTagCheckBox.Checked;

            var place = new Button { Text = "Place tags", Left = 304, Top = 490, Width = 90, Height = 30, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 404, Top = 490, Width = 88, Height = 30, DialogResult = DialogResult.Cancel };
            place.Click += OnPlace;
            Controls.Add(place);
            Controls.Add(cancel);
            AcceptButton = place;
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.FloorLayersTags);
        }

        public FloorTagPlacementOptions Options { get; private set; }

        void OnPlace(object sender, EventArgs e)
        {
            var tagType = tagTypeComboBox.SelectedItem as FloorTagPlacementChoice;
            string problem = viewList.CheckedItems.Count == 0 ? "Check at least one view."
                : floorTypeList.CheckedItems.Count == 0 ? "Check at least one floor type."
                : !zalnetraTagCheckBox.Checked && tagType == null ? "Choose a floor tag type or the ZALNETRA floor tag family." : null;
            if (problem != null)
            {
                ZalnetraUi.ShowMessage(this, "Floor Layers Tags", "Placement Incomplete", problem, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            Options = new FloorTagPlacementOptions
            {
                TagTypeId = tagType == null ? null : tagType.Id,
                UseZalnetraTagFamily = zalnetraTagCheckBox.Checked,
                SkipExistingTags = skipExistingCheckBox.Checked
            };
            Options.ViewIds.AddRange(viewList.CheckedItems.Cast<FloorTagPlacementChoice>().Select(choice => choice.Id));
            Options.FloorTypeIds.AddRange(floorTypeList.CheckedItems.Cast<FloorTagPlacementChoice>().Select(choice => choice.Id));
        }
    }
}
