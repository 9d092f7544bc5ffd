// Stand-in for Revit's saved export setups (DWG/DXF, DGN, PDF): named elements; DWG and PDF setups
// hold their options ("Options" in the model file).
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public class ExportDWGSettings : Element
    {
        [JsonProperty("Options")] internal DWGExportOptions options = new DWGExportOptions();
        internal override string NameScope => "export-dwg";
        public DWGExportOptions GetDWGExportOptions() => ModelFile.Clone(options);
    }

    public class ExportDGNSettings : Element
    {
        internal override string NameScope => "export-dgn";
    }

    public class ExportPDFSettings : Element
    {
        [JsonProperty("Options")] internal PDFExportOptions options = new PDFExportOptions();
        internal override string NameScope => "export-pdf";
        public PDFExportOptions GetOptions() => ModelFile.Clone(options);
    }
}
