/*
 * Owner-drawn list box that keeps its own check state as a set of row indices, separate from the
 * list box selection, and draws each row as a checkbox glyph, the type's text and a right-aligned
 * "Qty:" column. SetTypes fills the rows and decides which start checked. A left click on the
 * glyph or the Space key goes through Toggle, which with Shift can apply one check value to a
 * range running from the last toggled row. GlyphBounds and QuantityBounds are used both for
 * painting and for hit testing, so a click on the glyph lands where the glyph is drawn.
 * CheckedSelectionChanged fires after every refill and every toggle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.DoorWindowSchedules.ViewCreator;

internal sealed class OpeningCheckedList : ListBox
{
    internal event EventHandler? CheckedSelectionChanged;
    /// <summary>
    /// Indices into Items; they stay valid because every refill clears this set along with the
    /// items.
    /// </summary>
    private readonly HashSet<int> checkedRows = new();
    /// <summary>
    /// Row last toggled, where a shift range starts; -1 means there is no anchor yet.
    /// </summary>
    private int anchor = -1;

    internal OpeningCheckedList()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        ItemHeight = 32;
        IntegralHeight = false;
        HorizontalScrollbar = false;
    }

    internal List<SelectedOpeningType> AllTypes => Items.Cast<SelectedOpeningType>().ToList();
    /// <summary>
    /// Sorted by index, so callers get rows in list order rather than in the order they were
    /// clicked.
    /// </summary>
    internal List<SelectedOpeningType> CheckedTypes => checkedRows.OrderBy(i => i)
        .Select(i => (SelectedOpeningType)Items[i]).ToList();

    internal void ClearTypes()
    {
        Items.Clear();
        checkedRows.Clear();
        anchor = -1;
    }

    internal void SetTypes(IEnumerable<SelectedOpeningType> values)
    {
        SetTypes(values, new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
    }

    internal void SetTypes(
        IEnumerable<SelectedOpeningType> values,
        HashSet<string> previouslyCollected,
        HashSet<string> previouslySelected)
    {
        BeginUpdate();
        ClearTypes();
        foreach (SelectedOpeningType value in values)
        {
            // A type is checked when the earlier collection did not include it or had it checked;
            // a type seen before but left unchecked stays unchecked. The single-argument overload
            // passes empty sets, so every row starts checked.
            if (!previouslyCollected.Contains(value.Identity.Key) || previouslySelected.Contains(value.Identity.Key))
                checkedRows.Add(Items.Count);
            Items.Add(value);
        }
        EndUpdate();
        CheckedSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    internal Rectangle GlyphBounds(int index)
    {
        Rectangle rect = GetItemRectangle(index);
        using Graphics graphics = CreateGraphics();
        Size glyph = CheckBoxRenderer.GetGlyphSize(
            graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
        // 8 px in from the row's left edge and centred vertically, at the platform's checkbox
        // glyph size.
        return new Rectangle(rect.Left + 8, rect.Top + (rect.Height - glyph.Height) / 2,
            glyph.Width, glyph.Height);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0)
            return;
        e.DrawBackground();
        Rectangle glyph = GlyphBounds(e.Index);
        CheckBoxRenderer.DrawCheckBox(e.Graphics, glyph.Location,
            checkedRows.Contains(e.Index)
                ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);

        Rectangle quantity = QuantityBounds(e.Index);
        // Text runs from 8 px after the glyph to 16 px before the quantity column; Math.Max keeps
        // the width at least 1 when the row is narrow.
        Rectangle text = new Rectangle(glyph.Right + 8, e.Bounds.Top,
            Math.Max(1, quantity.Left - glyph.Right - 24), e.Bounds.Height);
        Color color = (e.State & DrawItemState.Selected) != 0
            ? SystemColors.HighlightText : ForeColor;
        TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString(), Font, text,
            color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        string value = "Qty: " + ((SelectedOpeningType)Items[e.Index]).InstanceCount;
        TextRenderer.DrawText(e.Graphics, value, Font, quantity, color,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPrefix);
        e.DrawFocusRectangle();
    }

    internal Rectangle QuantityBounds(int index)
    {
        Rectangle rect = GetItemRectangle(index);
        // Sized for the widest possible int count plus 16 px, so the column is the same width on
        // every row whatever the counts.
        int width = TextRenderer.MeasureText("Qty: 2147483647", Font).Width + 16;
        return new Rectangle(rect.Right - width - 8, rect.Top, width, rect.Height);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Rows grow with the font but never drop below 32 px; a font 25 px high gives rows of 37
        // px.
        ItemHeight = Math.Max(32, Font.Height + 12);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int index = IndexFromPoint(e.Location);
        // Clicks outside the glyph only change the list box selection, not the checks.
        if (e.Button == MouseButtons.Left && index >= 0
            && GlyphBounds(index).Contains(e.Location))
        {
            Toggle(index, (ModifierKeys & Keys.Shift) != 0);
        }
    }

    internal void Toggle(int index, bool shift)
    {
        // The clicked row's new state is applied to every row in the range, so a shift toggle
        // leaves the whole range uniform instead of flipping each row.
        bool value = !checkedRows.Contains(index);
        foreach (int row in CollectionCore.InclusiveRange(anchor, index, Items.Count, shift))
        {
            if (value)
                checkedRows.Add(row);
            else
                checkedRows.Remove(row);
        }
        // The toggled row becomes the anchor for the next shift toggle.
        anchor = index;
        Invalidate();
        CheckedSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space && SelectedIndex >= 0)
        {
            Toggle(SelectedIndex, e.Shift);
            e.Handled = true;
            // Keeps the Space key press from reaching the list box's own key handling.
            e.SuppressKeyPress = true;
            return;
        }
        base.OnKeyDown(e);
    }
}
