/*
 * One candidate rename: where the name lives, its current and proposed text, and flags that decide
 * whether it can be previewed and checked.
 */
namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindRow
    {
        internal string Key, Group, Category, NameKind, Location, Owner, Old, Proposed, Reason;
        internal string Status = "Preview";
        internal FindTarget Target;
        internal long ElementId;
        internal string UniqueId;
        internal bool Editable;
        internal bool CanPreview { get { return Editable && string.IsNullOrEmpty(Reason); } }
        /// <summary>
        /// A row can be checked only when it is previewable, its proposed name differs from the old
        /// one, and Status is still "Preview".
        /// </summary>
        internal bool CanCheck { get { return CanPreview && Old != Proposed && Status == "Preview"; } }
    }
}
