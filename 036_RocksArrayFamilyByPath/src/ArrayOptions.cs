/*
 * A settable bag of array settings that the controller clones from the form when a request is
 * raised and passes to the run; it has no logic or validation.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Rocks.ArrayFamilyByPath
{
    internal class ArrayOptions
    {
        public ArrayMethod Method { get; set; }
        public int Count { get; set; }
        public double DistanceMillimeters { get; set; }
        public double RotationDegrees { get; set; }
        public bool RemoveFirst { get; set; }
        public bool RemoveLast { get; set; }
        public bool AlignToPath { get; set; }
        public bool CopyInstanceParameters { get; set; }
    }
}
