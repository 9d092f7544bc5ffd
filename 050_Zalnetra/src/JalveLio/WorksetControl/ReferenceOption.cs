/*
 * Holds one selectable reference target whose list text is its display string.
 */
namespace Zalnetra.JalveLio.WorksetControl {
    internal sealed class ReferenceOption {
        internal long Id; internal string UniqueId; internal string Display;
        public override string ToString() { return Display; }
    }
}
