/*
 * Holds two plain data types: a wrapper that shows a Revit room as "Number | Name" when a list
 * control calls ToString, and a field-only request that gathers the view, dimension type, room
 * scope, listed rooms, settings and the Create and Replace flags.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomListItem
    {
        internal readonly Autodesk.Revit.DB.Architecture.Room Room;
        internal RoomListItem(Autodesk.Revit.DB.Architecture.Room room)
        {
            Room = room;
        }

        public override string ToString()
        {
            return Room.Number + " | " + Room.Name;
        }
    }

    internal sealed class RoomDimensionRequest
    {
        internal ViewPlan View;
        internal DimensionType DimensionType;
        internal RoomSelectionScope Scope;
        internal List<Autodesk.Revit.DB.Architecture.Room> ListedRooms;
        internal RoomDimensionSettings Settings;
        internal bool Create;
        internal bool Replace;
    }
}
