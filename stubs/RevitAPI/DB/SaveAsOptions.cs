// Stand-in for Revit's SaveAsOptions: whether Document.SaveAs may replace an existing file.
namespace Autodesk.Revit.DB
{
    public class SaveAsOptions : System.IDisposable
    {
        public bool OverwriteExistingFile { get; set; }
        public void Dispose() { }
    }
}
