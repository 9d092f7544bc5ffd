/*
 * Holds one set of array settings: method, count, distance in millimetres, rotation in degrees,
 * end removal, path alignment and parameter copying.
 */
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
