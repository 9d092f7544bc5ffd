// Stand-in for Revit's type classes that carry nothing beyond ElementType here: view family,
// dimension, text note and filled region types.
namespace Autodesk.Revit.DB
{
    public class ViewFamilyType : ElementType { }
    public class DimensionType : ElementType { }
    public class TextNoteType : ElementType { }
    public class FilledRegionType : ElementType { }
}
