/*
 * Extension helpers between a Revit ElementId and its long value; ValueCompat maps a null id to -1
 * instead of throwing.
 */
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class RevitElementId
    {
        internal static long ValueCompat(this ElementId id)
        {
            return id == null ? -1L : id.Value;
        }

        internal static ElementId Create(long value)
        {
            return new ElementId(value);
        }
    }
}
