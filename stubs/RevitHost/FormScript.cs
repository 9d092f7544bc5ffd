// Stand-in host: answers the windows a tool shows, as a user would. Each step answers the next
// window that opens: "name=value" sets a control found by Name (text, list item, check, number, grid rows by a cell),
// "click=X" clicks the control whose Name or Text is X (a control that is not a button in its middle;
// else the item X of one of the window's menus; "X@r,c" a grid's cell, from 1), "rclick=X" right-clicks it, "close" closes the window, "show" prints the window's texts again (as they are now, grid rows too),
// "key=K" presses key K (e.g. Space) on the control the last "name=value" set (a tree node: selected).
// "move=ID:dx,dy,dz" moves element ID and "hide=ID" hides it in the active view, as the user edits the
// model while a modeless window is open (each its own undo step).
// "wait=X" lets Revit run until the button named X is enabled (and the raised external events have run), or, where no button has that name,
// holds the rest of the steps until the window shows the text X (for modeless windows whose work runs
// later), then prints the window again. "X[n]" names the n-th control whose Name, button text or class
// name is X (e.g. "ComboBox[2]=Desk"); a control with no Name is also found by the name of the window's
// field that holds it, or by the label beside it. Steps are separated by ';' on the command line. Every
// window's title and texts are printed when it opens, and again when it closes (a control that draws
// itself and declares itself static text is read as a label).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace RevitHost
{
    public sealed class FormScript : IDisposable
    {
        private readonly Queue<Action<Form>> steps = new Queue<Action<Form>>();
        private readonly HashSet<Form> seen = new HashSet<Form>();
        private readonly Timer timer = new Timer { Interval = 50 };

        public FormScript()
        {
            timer.Tick += delegate { Poll(); };
            timer.Start();
        }

        /// <summary>Texts of every window that opened, in order (title first, then its labels).</summary>
        public List<string> Shown { get; } = new List<string>();
        /// <summary>Texts of every window as it closed, in order.</summary>
        public List<string> Closed { get; } = new List<string>();
        public int Pending => steps.Count;

        public FormScript Then(Action<Form> step) { steps.Enqueue(step); return this; }
        public FormScript Then(string script) { steps.Enqueue(f => Apply(f, script, Shown)); return this; }

        private void Poll()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || seen.Contains(form)) continue;
                seen.Add(form);
                form.FormClosed += delegate { string last = Describe(form); Closed.Add(last); Console.WriteLine("[Closed] " + last); };
                string text = Describe(form);
                Shown.Add(text);
                Console.WriteLine("[Window] " + text);
                if (steps.Count > 0)
                {
                    Action<Form> step = steps.Dequeue();
                    form.BeginInvoke(new Action(() => step(form)));
                }
            }
            seen.RemoveWhere(f => f.IsDisposed);
        }

        public static string Describe(Form form)
            => form.Text + " | " + string.Join(" | ", All(form).Where(c => c is Label || c is TextBoxBase || c is DataGridView || (c.AccessibleRole == AccessibleRole.StaticText && c.Visible)).Select(TextOf).Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>A control's text; a grid gives its rows, the cells that hold a value joined by " / ".</summary>
        private static string TextOf(Control c)
            => c is DataGridView grid ? string.Join(" | ", grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" / ", r.Cells.Cast<DataGridViewCell>()
                   .Select(x => Convert.ToString(x.Value, CultureInfo.InvariantCulture)).Where(v => !string.IsNullOrWhiteSpace(v))))) : c.Text;
        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public static Control Find(Form form, string name)
            => All(form).FirstOrDefault(c => c.Name == name) ?? All(form).FirstOrDefault(c => c is ButtonBase && c.Text == name)
               ?? form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(form) as Control
               ?? Nth(form, name) ?? Labelled(form, name)
               ?? throw new InvalidOperationException("No control \"" + name + "\" in \"" + form.Text + "\".");

        /// <summary>"X[n]": the n-th control (from 1, in window order) whose Name, button text or class name is X, for controls with no name of their own.</summary>
        private static Control Nth(Form form, string name)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(name, @"^(.+)\[(\d+)\]$");
            if (!m.Success) return null;
            string key = m.Groups[1].Value;
            return All(form).Where(c => c.Name == key || (c is ButtonBase && c.Text == key) || c.GetType().Name == key).ElementAtOrDefault(int.Parse(m.Groups[2].Value) - 1);
        }

        /// <summary>The input a label names: the control after the label in its container (before it when the label comes last).</summary>
        private static Control Labelled(Form form, string text)
        {
            Label label = All(form).OfType<Label>().FirstOrDefault(l => l.Text == text);
            if (label == null || label.Parent == null) return null;
            Control.ControlCollection siblings = label.Parent.Controls;
            int i = siblings.IndexOf(label);
            Control next = i + 1 < siblings.Count ? siblings[i + 1] : i > 0 ? siblings[i - 1] : null;
            return next == null ? null : new[] { next }.Concat(All(next)).FirstOrDefault(c => !(c is Label || c is Panel || c is GroupBox));
        }

        public static void Apply(Form form, string script) => Apply(form, script, null);

        /// <summary>Runs the steps on the window; what a "show" or "wait" step sees is added to shown.</summary>
        public static void Apply(Form form, string script, List<string> shown)
        {
            string[] actions = script.Split(';');
            Control last = form;
            for (int index = 0; index < actions.Length; index++)
            {
                string action = actions[index].Trim();
                if (action.Length == 0) continue;
                if (action == "close") { form.Close(); return; }
                if (action == "show") { string text = Describe(form); shown?.Add(text); Console.WriteLine("[Window] " + text); continue; }
                int eq = action.IndexOf('=');
                string name = action.Substring(0, eq), value = action.Substring(eq + 1);
                if (name == "click") { ToolStripItem item = MenuItem(form, value); if (item != null) item.PerformClick(); else Click(form, value, MouseButtons.Left); continue; }
                if (name == "rclick") { Click(form, value, MouseButtons.Right); continue; }
                if (name == "move" || name == "hide") { Edit(name, value); continue; }
                if (name == "key") { typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(last, new object[] { new KeyEventArgs((Keys)Enum.Parse(typeof(Keys), value)) }); continue; }
                if (name == "wait")
                {
                    Control button = All(form).FirstOrDefault(c => c is ButtonBase && (c.Name == value || c.Text == value));
                    if (button != null) { Wait(form, button); continue; }
                    WaitForText(form, value, string.Join(";", actions.Skip(index + 1)), shown);
                    return;
                }
                Set(last = Find(form, name), value);
            }
        }

        /// <summary>
        /// The item named X (or "X[n]", the n-th so named) of the menus the window holds (context menus it
        /// shows, menu bars), when no control is X.
        /// </summary>
        private static ToolStripItem MenuItem(Form form, string text)
        {
            if (All(form).Any(c => c.Name == text || (c is ButtonBase && c.Text == text))) return null;
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, @"^(.+)\[(\d+)\]$");
            string key = m.Success ? m.Groups[1].Value : text;
            IEnumerable<ToolStrip> menus = form.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(f => f.GetValue(form)).OfType<ToolStrip>().Concat(All(form).OfType<ToolStrip>());
            return menus.SelectMany(menu => menu.Items.Cast<ToolStripItem>()).Where(i => i.Text == key || i.Name == key)
                .ElementAtOrDefault(m.Success ? int.Parse(m.Groups[2].Value) - 1 : 0);
        }

        /// <summary>"X@r,c": the middle of the cell in row r, column c (from 1) of grid X; else the middle of control X.</summary>
        private static void Click(Form form, string name, MouseButtons mouse)
        {
            System.Text.RegularExpressions.Match cell = System.Text.RegularExpressions.Regex.Match(name, @"^(.+)@(\d+),(\d+)$");
            Control control = Find(form, cell.Success ? cell.Groups[1].Value : name);
            System.Drawing.Rectangle area = cell.Success && control is DataGridView grid
                ? grid.GetCellDisplayRectangle(int.Parse(cell.Groups[3].Value) - 1, int.Parse(cell.Groups[2].Value) - 1, false) : control.ClientRectangle;
            if (control is IButtonControl button && !cell.Success && mouse == MouseButtons.Left) { button.PerformClick(); return; }
            // A click in the middle, in the order Windows Forms raises it.
            MouseEventArgs at = new MouseEventArgs(mouse, 1, area.Left + area.Width / 2, area.Top + area.Height / 2, 0);
            foreach (string handler in new[] { "OnMouseDown", "OnClick", "OnMouseClick", "OnMouseUp" })
                typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { handler == "OnClick" ? EventArgs.Empty : at });
        }

        /// <summary>"move=ID:dx,dy,dz" or "hide=ID" on the active document, in a transaction of its own.</summary>
        private static void Edit(string kind, string value)
        {
            Autodesk.Revit.UI.UIDocument ui = Autodesk.Revit.UI.UIApplication.Current.ActiveUIDocument;
            string[] parts = value.Split(':');
            Autodesk.Revit.DB.ElementId id = new Autodesk.Revit.DB.ElementId(long.Parse(parts[0], CultureInfo.InvariantCulture));
            using (Autodesk.Revit.DB.Transaction edit = new Autodesk.Revit.DB.Transaction(ui.Document, kind == "move" ? "Move" : "Hide in View"))
            {
                edit.Start();
                if (kind == "hide") ui.ActiveView.HideElements(new[] { id });
                else
                {
                    double[] d = parts[1].Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                    Autodesk.Revit.DB.ElementTransformUtils.MoveElement(ui.Document, id, new Autodesk.Revit.DB.XYZ(d[0], d[1], d[2]));
                }
                edit.Commit();
            }
        }

        /// <summary>"wait=TEXT": the rest of the steps run once the window shows TEXT; what it then shows is added to shown.</summary>
        private static void WaitForText(Form form, string text, string rest, List<string> shown)
        {
            Timer poll = new Timer { Interval = 50 };
            poll.Tick += delegate
            {
                if (form.IsDisposed) { poll.Dispose(); return; }
                string seen = Describe(form);
                if (!seen.Contains(text)) return;
                poll.Dispose();
                shown?.Add(seen);
                Console.WriteLine("[Window] " + seen);
                Apply(form, rest, shown);
            };
            poll.Start();
        }

        public static void Set(Control control, string value)
        {
            switch (control)
            {
                case CheckBox c: c.Checked = bool.Parse(value); break;
                case RadioButton r: r.Checked = bool.Parse(value); break;
                case NumericUpDown n: n.Value = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                case CheckedListBox l:
                    // Items are split on '|' unless one item's text is the whole value.
                    foreach (string item in l.Items.Cast<object>().Any(o => l.GetItemText(o) == value) ? new[] { value } : value.Split('|'))
                        for (int i = 0; i < l.Items.Count; i++) if (l.GetItemText(l.Items[i]) == item) l.SetItemChecked(i, true);
                    break;
                case ComboBox c when c.DropDownStyle != ComboBoxStyle.DropDownList && c.FindStringExact(value) < 0: c.Text = value; break;
                case ListControl l:
                    IList<object> items = l is ComboBox cb ? cb.Items.Cast<object>().ToList() : ((ListBox)l).Items.Cast<object>().ToList();
                    int index = items.FindIndex(o => l.GetItemText(o) == value);
                    if (index < 0) throw new InvalidOperationException("No item \"" + value + "\" in " + control.Name + ".");
                    l.SelectedIndex = index;
                    // A user's choice also commits it, which setting the index alone does not raise.
                    if (l is ComboBox) typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(l, new object[] { EventArgs.Empty });
                    break;
                case DataGridView g:
                    // Rows are chosen by a cell's text ("a|b": several), as a user's click on them.
                    string[] wanted = value.Split('|');
                    g.ClearSelection();
                    foreach (DataGridViewRow row in g.Rows) row.Selected = row.Cells.Cast<DataGridViewCell>().Any(x => wanted.Contains(Convert.ToString(x.Value, CultureInfo.InvariantCulture)));
                    break;
                case TreeView t:
                    t.SelectedNode = Nodes(t.Nodes).FirstOrDefault(n => n.Text == value) ?? throw new InvalidOperationException("No node \"" + value + "\" in " + control.Name + ".");
                    break;
                default: control.Text = value; break;
            }
        }

        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes)
            => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        /// <summary>
        /// "wait=X": lets Revit run (window messages, raised external events, Idling) until control X is
        /// enabled with its window shown, as a user waits for a modeless tool's work; then prints the texts.
        /// </summary>
        public static void Wait(Form form, Control control)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            do
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
                if (form.IsDisposed) return;
                if (DateTime.UtcNow > end) throw new TimeoutException("\"" + control.Name + "\" stayed disabled in \"" + form.Text + "\".");
            } while (!control.Enabled || !form.Visible || Autodesk.Revit.UI.ExternalEvent.AnyPending);
            Console.WriteLine("[Ready] " + Describe(form));
        }

        public void Dispose() { timer.Stop(); timer.Dispose(); }
    }

    internal static class ListExtensions
    {
        internal static int FindIndex<T>(this IList<T> list, Func<T, bool> match)
        {
            for (int i = 0; i < list.Count; i++) if (match(list[i])) return i;
            return -1;
        }
    }
}
