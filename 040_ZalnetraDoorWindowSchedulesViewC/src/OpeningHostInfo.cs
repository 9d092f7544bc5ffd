/*
 * Holds an opening's host wall, a curtain flag, and a problem message.
 */
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class OpeningHostInfo
    {
        internal Wall Wall;
        internal bool Curtain;
        internal string Problem;
    }
}
