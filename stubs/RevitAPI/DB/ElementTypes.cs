// Stand-in for Revit's type classes that carry nothing beyond ElementType here: view family,
// text note and filled region types (dimension types: Dimension.cs).
namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType { }
    public class TextNoteType : ElementType { }
    public class FilledRegionType : ElementType { }
}
