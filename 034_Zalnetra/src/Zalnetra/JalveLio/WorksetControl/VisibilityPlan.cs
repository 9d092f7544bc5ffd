/*
 * Keeps a private copy of a snapshot keyed by workset integer id and turns it into full target
 * maps. One map shows only the selected ids; the other returns the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.JalveLio.WorksetControl
{
    /// <summary>Builds and restores isolation snapshots.</summary>
    internal sealed class VisibilityPlan<T>
    {
        private readonly Dictionary<int, T> original;
        internal VisibilityPlan(IDictionary<int, T> before)
        {
            if (before == null) throw new ArgumentNullException("before");
            // Because of the copy, later edits to the caller's dictionary do not change what
            // Restore or Isolate return.
            original = new Dictionary<int, T>(before);
        }
        internal IDictionary<int, T> Isolate(ICollection<int> selected, T visible, T hidden)
        {
            if (selected == null || selected.Count == 0 || selected.Any(id => !original.ContainsKey(id)))
                throw new InvalidOperationException("Select existing worksets only.");
            var chosen = new HashSet<int>(selected);
            return original.Keys.ToDictionary(id => id, id => chosen.Contains(id) ? visible : hidden);
        }
        internal IDictionary<int, T> Restore() { return new Dictionary<int, T>(original); }
    }
}
