namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// A saved view of the PDF's 3D model: its name (the /XN a navigation link's GoTo3DView looks
    /// up) and its camera.
    /// </summary>
    internal sealed class ThreeDPdfNamedView
    {
        public ThreeDPdfNamedView(string name, ThreeDPdfCamera camera)
        {
            Name = name;
            Camera = camera;
        }

        public string Name { get; private set; }
        public ThreeDPdfCamera Camera { get; private set; }
    }
}
