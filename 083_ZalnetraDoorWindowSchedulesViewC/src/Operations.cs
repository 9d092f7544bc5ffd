/*
 * Plain holders for values picked in lists. Sheet and element-type options show their text through
 * ToString, and a bundle ties one selected opening to the plan, elevation and section views found
 * for it.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Attributes;
using System.Security.Cryptography;
using Autodesk.Revit.DB.DirectContext3D;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class SheetOption
    {
        internal ElementId Id;
        internal string UniqueId;
        internal string Number;
        internal string Name;
        internal string TitleBlockTypeUniqueId;
        public override string ToString() { return Number + " — " + Name; }
    }

    internal sealed class ElementTypeOption
    {
        internal ElementId Id;
        internal string UniqueId;
        internal string Name;
        public override string ToString() { return Name; }
    }

    internal sealed class SheetOpeningBundle
    {
        internal SelectedOpeningType Opening;
        internal View Plan, Elevation, Section;
        internal string ElevationSide;
        /// <summary>
        /// Joins the source UniqueId with the view category. When ViewCategory is null, the
        /// identity's category is used, so both cases give a usable key.
        /// </summary>
        internal string Key { get { return Opening.SourceUniqueId + "|" + (Opening.ViewCategory ?? Opening.Identity.Category); } }
        /// <summary>
        /// A bundle is complete only when all three views are set; ToString marks any bundle that
        /// lacks one.
        /// </summary>
        internal bool Complete { get { return Plan != null && Elevation != null && Section != null; } }
        public override string ToString() { return Opening.Identity.Label + (Complete ? "" : "  [available views only]"); }
    }
}
