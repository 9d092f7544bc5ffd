// Stand-in for Revit's saved export setups (DWG/DXF, DGN, PDF): named elements.
namespace Autodesk.Revit.DB
{
    public class ExportDWGSettings : Element
    {
        internal override string NameScope => "export-dwg";
    }

    public class ExportDGNSettings : Element
    {
        internal override string NameScope => "export-dgn";
    }

    public class ExportPDFSettings : Element
    {
        internal override string NameScope => "export-pdf";
    }
}
