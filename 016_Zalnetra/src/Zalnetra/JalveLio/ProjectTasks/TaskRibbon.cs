using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// One script button: the task it runs and the library it came from.
    /// </summary>
    internal sealed class ScriptMenuItem {
        internal TaskPackage Package;
        internal bool Personal;
    }

    /// <summary>
    /// The task buttons under the platform's Scripts menu. Button n runs the command TaskSlotn, so
    /// the menu holds at most as many tasks as there are slot commands; a button once added stays
    /// and is hidden while no task fills it.
    /// </summary>
    internal sealed class TaskRibbon {
        internal const int SlotCount = 163;
        private readonly PulldownButton parent;
        private readonly List<PushButton> buttons = new List<PushButton>();
        private readonly List<ScriptMenuItem> items = new List<ScriptMenuItem>();

        internal TaskRibbon(PulldownButton parent) { this.parent = parent; }

        /// <summary>
        /// The project's tasks come first, then the personal ones, each by name; a task that does not
        /// support this Revit version gets no button.
        /// </summary>
        internal void Show(UIApplication app, TaskLibrary project, TaskLibrary personal) {
            int version = int.Parse(app.Application.VersionNumber);
            Func<TaskLibrary, bool, IEnumerable<ScriptMenuItem>> list = (library, mine) => library.Tasks
                .Where(t => version >= t.MinimumRevit && version <= t.MaximumRevit).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => new ScriptMenuItem { Package = t, Personal = mine });
            items.Clear(); items.AddRange(list(project, false).Concat(list(personal, true)).Take(SlotCount));
            for (int i = 0; i < items.Count; i++) {
                if (i == buttons.Count) buttons.Add(parent.AddPushButton(new PushButtonData("ZENTANOR_ProjectScripts_Task" + i, items[i].Package.Name, typeof(TaskRibbon).Assembly.Location, typeof(TaskRibbon).Namespace + ".TaskSlot" + i)));
                PushButton button = buttons[i];
                button.ItemText = items[i].Package.Name; button.ToolTip = (items[i].Personal ? "Local script" : "Project script") + " | " + items[i].Package.Version + (string.IsNullOrEmpty(items[i].Package.Description) ? "" : " | " + items[i].Package.Description);
                button.Visible = button.Enabled = true;
            }
            for (int i = items.Count; i < buttons.Count; i++) buttons[i].Visible = buttons[i].Enabled = false;
        }

        internal void Hide() { items.Clear(); foreach (PushButton button in buttons) button.Visible = button.Enabled = false; }

        internal ScriptMenuItem Get(int index) { return index >= 0 && index < items.Count ? items[index] : null; }
    }
}
