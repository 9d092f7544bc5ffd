/*
 * One tag type choice for a category combo, whose displayed text is its Label.
 */
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal sealed class ElevationSymbolOption
    {
        internal ElementId Id;
        internal string Uid;
        internal string Label;
        internal int Score;
        public override string ToString() { return Label; }
    }
}
