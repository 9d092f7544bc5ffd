using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// A library of tasks, the project's (stored in the model) or the personal one (on this
    /// device). Every change gives it a new revision.
    /// </summary>
    [DataContract] public sealed class TaskLibrary {
        [DataMember] public string Revision;
        [DataMember] public List<TaskPackage> Tasks = new List<TaskPackage>();

        internal void Validate() {
            Guid revision;
            if (!Guid.TryParse(Revision ?? "", out revision) || Tasks == null) throw new InvalidDataException("The task library is damaged.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var task in Tasks) {
                if (task == null) throw new InvalidDataException("The task library is damaged.");
                task.Validate();
                if (!ids.Add(task.Id)) throw new InvalidDataException("The task library holds " + task.Name + " twice.");
            }
        }

        /// <summary>
        /// The change applies only to the revision it was made against, so a request from a window
        /// showing an older library changes nothing. The removed ids go first; the task then replaces
        /// the one with its id, or is added.
        /// </summary>
        internal static TaskLibrary ChangeMany(TaskLibrary current, string revision, TaskPackage task, IList<string> removeIds) {
            if (current.Revision != revision) throw new InvalidOperationException("The task library changed since it was shown. Refresh and try again.");
            var tasks = current.Tasks.Where(t => removeIds == null || !removeIds.Contains(t.Id)).ToList();
            if (task != null) {
                task.Validate();
                var index = tasks.FindIndex(t => t.Id == task.Id);
                if (index >= 0) tasks[index] = task.Copy(); else tasks.Add(task.Copy());
            }
            var updated = new TaskLibrary { Revision = Guid.NewGuid().ToString(), Tasks = tasks };
            updated.Validate();
            return updated;
        }
    }
}
