// Stand-in host: answers the windows a tool shows, as a user would. Each step answers the next
// window that opens: "name=value" sets a control found by Name (text, list item, check, number),
// "click=X" clicks the button whose Name or Text is X, "close" closes the window. Steps are
// separated by ';' on the command line. Every window's title and texts are printed when it opens.
// A control is also found by the name of the window's field that holds it. A click on a disabled
// button, and "wait=X", wait until X is enabled (a modeless window busy with the host's work); the
// rest of the step then goes on. Each window's texts are printed again when it closes.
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
        /// <summary>Texts of every window as it closed, in order.</summary>
        public List<string> Closed { get; } = new List<string>();
        public int Pending => steps.Count;

        public FormScript Then(Action<Form> step) { steps.Enqueue(step); return this; }
        public FormScript Then(string script) { steps.Enqueue(f => Apply(f, script)); return this; }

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
            => form.Text + " | " + string.Join(" | ", All(form).Where(c => c is Label || c is TextBoxBase || c is DataGridView).Select(Text).Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>A control's text; a grid's rows, its cells joined by ", ".</summary>
        private static string Text(Control c)
            => c is DataGridView g ? string.Join(" | ", g.Rows.Cast<DataGridViewRow>().Select(r => string.Join(", ", r.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.FormattedValue))))) : c.Text;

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
               ?? form.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(form) as Control
               ?? throw new InvalidOperationException("No control \"" + name + "\" in \"" + form.Text + "\".");

        public static void Apply(Form form, string script)
        {
            string[] actions = script.Split(';');
            for (int i = 0; i < actions.Length; i++)
            {
                string action = actions[i].Trim();
                if (action.Length == 0) continue;
                if (action == "close") { form.Close(); return; }
                int eq = action.IndexOf('=');
                string name = action.Substring(0, eq), value = action.Substring(eq + 1);
                if ((name == "click" || name == "wait") && !Find(form, value).Enabled)
                {
                    // Try again shortly, from this action on, while the window lives.
                    string rest = string.Join(";", actions.Skip(i));
                    Timer again = new Timer { Interval = 50 };
                    again.Tick += delegate { again.Dispose(); if (!form.IsDisposed) Apply(form, rest); };
                    again.Start();
                    return;
                }
                if (name == "wait") continue;
                if (name == "click") { ((IButtonControl)Find(form, value)).PerformClick(); continue; }
                Set(Find(form, name), value);
            }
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
