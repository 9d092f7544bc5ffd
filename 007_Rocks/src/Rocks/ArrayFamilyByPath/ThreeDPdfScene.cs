/*
 * Value types for streamed meshes: a vertex holds x, y and z coordinates, and a triangle holds
 * three indices into its mesh's vertex list.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal struct ThreeDPdfVertex
    {
        public double X;
        public double Y;
        public double Z;

        public ThreeDPdfVertex(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    internal struct ThreeDPdfTriangle
    {
        public int First;
        public int Second;
        public int Third;

        public ThreeDPdfTriangle(int first, int second, int third)
        {
            First = first;
            Second = second;
            Third = third;
        }
    }
}
