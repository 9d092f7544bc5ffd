/*
 * Holds one found name with its location, old and proposed text, rename target and status.
 */
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindRow
    {
        internal string Key;
        internal string Group;
        internal string Category;
        internal string NameKind;
        internal string Location;
        internal string Owner;
        internal string Old;
        internal string Proposed;
        internal string Reason;
        internal FindTarget Target;
        internal long ElementId;
        internal string UniqueId;
        internal bool Editable;
        internal string Status = "Preview";
        internal bool CanPreview { get { return Editable && string.IsNullOrEmpty(Reason); } }
        /// <summary>
        /// A row can be checked only if it can preview, the replacement changes the text, and
        /// Status is still exactly "Preview".
        /// </summary>
        internal bool CanCheck { get { return CanPreview && Old != Proposed && Status == "Preview"; } }
    }
}
