// Stand-in for Revit's StructuralType: what a new family instance is placed as (the stand-in keeps no
// structural behaviour).
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
