/*
 * Keeps its own copy of a snapshot and derives target maps from it: Isolate shows the chosen ids
 * and hides the rest, and Restore returns a fresh copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.JalveLio.WorksetControl {
    internal sealed class VisibilityPlan<T>{
        private readonly Dictionary<int,T> original;
        internal VisibilityPlan(IDictionary<int,T> before){ if(before==null) throw new ArgumentNullException("before"); original=new Dictionary<int,T>(before); }
        /// <summary>
        /// Example: snapshot {1:V,2:H,3:V} with selected {2} gives {1:hidden,2:visible,3:hidden}.
        /// </summary>
        internal IDictionary<int,T> Isolate(ICollection<int> selected,T visible,T hidden){ if(selected==null||selected.Count==0||selected.Any(id=>!original.ContainsKey(id))) throw new InvalidOperationException("Select existing worksets only."); var chosen=new HashSet<int>(selected); return original.Keys.ToDictionary(id=>id,id=>chosen.Contains(id)?visible:hidden); }
        internal IDictionary<int,T> Restore(){ return new Dictionary<int,T>(original); }
    }
}
