// Stand-in host: answers the windows a tool shows, as a user would. Each step answers the next
// window that opens: "name=value" sets a control found by Name (text, list item, check, number),
// "click=X" clicks the button whose Name or Text is X, "close" closes the window. Steps are
// separated by ';' on the command line. Every window's title and texts are printed when it opens.
// A control without a Name is found by the text of the label beside it, or as "Type#n" (the n-th
// control of that type); "click" on a control that is not a button clicks the middle of it;
// "wait=TEXT" holds the rest of the steps until the window shows TEXT (for modeless windows whose
// work runs later), then prints the window's texts and grid rows again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
        public int Pending => steps.Count;

        public FormScript Then(Action<Form> step) { steps.Enqueue(step); return this; }
        public FormScript Then(string script) { steps.Enqueue(f => Apply(f, script, Shown)); return this; }

        private void Poll()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || seen.Contains(form)) continue;
                seen.Add(form);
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
            => form.Text + " | " + string.Join(" | ", All(form).Where(c => c is Label || c is TextBoxBase).Select(c => c.Text).Where(t => !string.IsNullOrWhiteSpace(t)));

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
               ?? Labelled(form, name) ?? Nth(form, name)
               ?? throw new InvalidOperationException("No control \"" + name + "\" in \"" + form.Text + "\".");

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

        /// <summary>"Type#n": the n-th control (from 1, in window order) whose class or a base class is named Type.</summary>
        private static Control Nth(Form form, string name)
        {
            int hash = name.LastIndexOf('#'), n;
            if (hash <= 0 || !int.TryParse(name.Substring(hash + 1), out n)) return null;
            string type = name.Substring(0, hash);
            return All(form).Where(c => { for (Type t = c.GetType(); t != null; t = t.BaseType) if (t.Name == type) return true; return false; }).Skip(n - 1).FirstOrDefault();
        }

        public static void Apply(Form form, string script) => Apply(form, script, null);

        /// <summary>Runs the steps on the window; what a "wait" step sees is added to shown.</summary>
        public static void Apply(Form form, string script, List<string> shown)
        {
            string[] actions = script.Split(';');
            for (int index = 0; index < actions.Length; index++)
            {
                string action = actions[index].Trim();
                if (action.Length == 0) continue;
                if (action == "close") { form.Close(); return; }
                int eq = action.IndexOf('=');
                string name = action.Substring(0, eq), value = action.Substring(eq + 1);
                if (name == "wait") { Wait(form, value, string.Join(";", actions.Skip(index + 1)), shown); return; }
                if (name == "click") { Click(Find(form, value)); continue; }
                Set(Find(form, name), value);
            }
        }

        private static void Click(Control control)
        {
            if (control is IButtonControl button) { button.PerformClick(); return; }
            // A left click in the middle of the control, in the order Windows Forms raises it.
            MouseEventArgs at = new MouseEventArgs(MouseButtons.Left, 1, control.Width / 2, control.Height / 2, 0);
            foreach (string handler in new[] { "OnMouseDown", "OnClick", "OnMouseClick", "OnMouseUp" })
                typeof(Control).GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(control, new object[] { handler == "OnClick" ? EventArgs.Empty : at });
        }

        private static void Wait(Form form, string text, string rest, List<string> shown)
        {
            Timer poll = new Timer { Interval = 50 };
            poll.Tick += delegate
            {
                if (form.IsDisposed) { poll.Dispose(); return; }
                string seen = Describe(form);
                if (!seen.Contains(text)) return;
                poll.Dispose();
                seen += string.Concat(All(form).OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>())
                    .Select(r => " | " + string.Join(" / ", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value, CultureInfo.InvariantCulture)).Where(v => !string.IsNullOrEmpty(v)))));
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
                    foreach (string item in value.Split('|'))
                        for (int i = 0; i < l.Items.Count; i++) if (l.GetItemText(l.Items[i]) == item) l.SetItemChecked(i, true);
                    break;
                case ListControl l:
                    IList<object> items = l is ComboBox cb ? cb.Items.Cast<object>().ToList() : ((ListBox)l).Items.Cast<object>().ToList();
                    int index = items.FindIndex(o => l.GetItemText(o) == value);
                    if (index < 0) throw new InvalidOperationException("No item \"" + value + "\" in " + control.Name + ".");
                    l.SelectedIndex = index;
                    break;
                default: control.Text = value; break;
            }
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
