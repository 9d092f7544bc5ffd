// Stand-in for Revit's ElectricalLoadClassification: a named definition element.
namespace Autodesk.Revit.DB.Electrical
{
    public class ElectricalLoadClassification : Element
    {
        internal override string NameScope => "load-classification";
    }
}
