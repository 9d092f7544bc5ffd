/*
 * Builds a modal WinForms dialog that places a caller-supplied body control above a single action
 * button, and offers three static entry points: a read-only text report, a pick of one sheet from
 * parallel id and label arrays, and a folder pick for schedule export. Each entry point builds its
 * body control, passes it to the private constructor and shows the dialog with the Revit main
 * window as owner, through NativeOwner wrapping the raw window handle. OnLayout re-fits the
 * content between the header and footer that ZalnetraUi adds by name. The last chosen folder stays
 * in a static field for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.ZentanorProjectBrowser
{
    internal sealed class BrowserActionDialog : Form
    {
        private readonly TableLayoutPanel content;
        private readonly Button actionButton;
        /// <summary>
        /// Set while OnLayout moves controls, because SetBounds raises layout again and would
        /// otherwise recurse.
        /// </summary>
        private bool arranging;

        /// <summary>
        /// The content table has three rows: row 0 takes all the leftover height for the body, row
        /// 1 is an 8 px gap and row 2 is a 32 px button strip.
        /// </summary>
        private BrowserActionDialog(string title, Control body, string action)
        {
            ClientSize = new Size(720, 520); StartPosition = FormStartPosition.CenterParent; ZalnetraUi.ConfigureToolForm(this, title + " | v0.2.13");
            content = new TableLayoutPanel { Name = "browserActionContent", Left = 28, Top = 76, Width = 664, Height = 358, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ColumnCount = 1, RowCount = 3, Padding = Padding.Empty, Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F)); content.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            body.Dock = DockStyle.Fill; body.Margin = Padding.Empty; content.Controls.Add(body, 0, 0);
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, ColumnCount = 5, RowCount = 1 };
            // Even columns (0, 2, 4) take a third each and odd columns are 8 px gaps, so the
            // action button in column 4 fills the rightmost third.
            for (int i = 0; i < 5; i++) buttons.ColumnStyles.Add(new ColumnStyle(i % 2 == 0 ? SizeType.Percent : SizeType.Absolute, i % 2 == 0 ? 33.3333F : 8F));
            buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            actionButton = new Button { Text = action, Dock = DockStyle.Fill, Margin = Padding.Empty, DialogResult = DialogResult.OK };
            buttons.Controls.Add(actionButton, 4, 0); content.Controls.Add(buttons, 0, 2); Controls.Add(content);
            // AcceptButton makes Enter press the action button, and its DialogResult.OK closes the
            // dialog.
            ZalnetraUi.ApplyFonts(this); ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("BRIVOTO Browser", "0.2.13", new[] { new ToolRelease("0.2.13", new DateTime(2026, 10, 22), new[] { "Independent row/check selection, chosen-sheet placement and schedule text-table XLSX/PNG export." }) })); ZalnetraUi.EnableResponsiveForm(this, new Size(560, 420)); AcceptButton = actionButton;
        }

        /// <summary>
        /// The content null check matters because setting ClientSize in the constructor can raise
        /// layout before the content field is assigned. For example, with a 720x520 client area,
        /// header.Bottom 60 and a 24 px footer, the footer top is 496 and content goes to (28, 88)
        /// with size 664x380.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            if (arranging || content == null) return;
            Control header = Controls["__zentanorHeader"]; Control footer = Controls["versionFooter"];
            // Until ZalnetraUi has added both named controls, the constructor's fixed coordinates
            // are left in place.
            if (header == null || footer == null) return;
            arranging = true;
            try
            {
                int margin = content.Left;
                footer.SetBounds(0, ClientSize.Height - footer.Height, ClientSize.Width, footer.Height);
                content.SetBounds(margin, header.Bottom + margin, ClientSize.Width - margin * 2, Math.Max(0, footer.Top - header.Bottom - margin * 2));
            }
            finally { arranging = false; }
        }

        internal static void Report(UIApplication app, string text)
        {
            System.Windows.Forms.TextBox body = new System.Windows.Forms.TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = text };
            using (BrowserActionDialog dialog = new BrowserActionDialog("Browser results", body, "Close")) dialog.ShowDialog(new NativeOwner(app.MainWindowHandle));
        }

        internal static string ChooseSheet(UIApplication app, string[] ids, string[] labels, string previous)
        {
            ListBox list = new ListBox { SelectionMode = SelectionMode.One, IntegralHeight = false, HorizontalScrollbar = true, DrawMode = DrawMode.OwnerDrawFixed };
            // Row height is the larger of 32 px and the font height plus 8: a 15 px font keeps 32,
            // and a 30 px font gives 38.
            list.FontChanged += (sender, e) => list.ItemHeight = Math.Max(32, list.Font.Height + 8);
            list.DrawItem += (sender, e) => {
                // Owner drawing paints selected rows with the raised background. NoPrefix keeps
                // '&' in sheet names literal.
                using (SolidBrush brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? ZalnetraUi.RaisedBackground : ZalnetraUi.InputBackground)) e.Graphics.FillRectangle(brush, e.Bounds);
                if (e.Index >= 0) TextRenderer.DrawText(e.Graphics, Convert.ToString(list.Items[e.Index]), list.Font, e.Bounds, ZalnetraUi.TextPrimary, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                e.DrawFocusRectangle();
            };
            // Labels are indexed in step with ids, so both arrays must have the same length and
            // order. The previous id is preselected if present, else the first row, else none.
            list.Items.AddRange(labels); int selected = Array.IndexOf(ids, previous); list.SelectedIndex = selected >= 0 ? selected : (labels.Length > 0 ? 0 : -1);
            using (BrowserActionDialog dialog = new BrowserActionDialog("Choose destination sheet", list, "Place selected items"))
            {
                // With no sheets the button is disabled. Cancel or no selection returns null.
                dialog.actionButton.Enabled = ids.Length > 0; NativeOwner owner = new NativeOwner(app.MainWindowHandle);
                return dialog.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0 ? ids[list.SelectedIndex] : null;
            }
        }

        /// <summary>
        /// Shared by every folder pick in the process, and updated only when a pick is confirmed.
        /// </summary>
        private static string lastFolder;
        private sealed class NativeOwner : IWin32Window { public IntPtr Handle { get; private set; } internal NativeOwner(IntPtr handle) { Handle = handle; } }
        internal static string ChooseFolder(UIApplication app, string previous)
        {
            // Prefers the passed folder when it exists on disk, then the last confirmed folder,
            // then an empty start path.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Choose schedule export folder", SelectedPath = Directory.Exists(previous) ? previous : (lastFolder ?? ""), ShowNewFolderButton = true })
            {
                if (dialog.ShowDialog(new NativeOwner(app.MainWindowHandle)) != DialogResult.OK) return null;
                lastFolder = dialog.SelectedPath; return lastFolder;
            }
        }
    }
}
