// Stand-in for Revit's model paths: a model's file path as the user sees it.
namespace Autodesk.Revit.DB
{
    public class ModelPath
    {
        internal ModelPath(string path) { this.path = path ?? ""; }
        internal readonly string path;
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.path;
    }
}
