// Stand-in for Revit's project units (Document.GetUnits): each spec shows in the project's metric
// display unit (lengths in millimetres).
namespace Autodesk.Revit.DB
{
    public class Units
    {
        internal Units() { }
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new FormatOptions(new ForgeTypeId(UnitTable.DefaultUnit(specTypeId.TypeId)));
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId unitTypeId;
        public FormatOptions(ForgeTypeId unitTypeId) { this.unitTypeId = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => unitTypeId;
        /// <summary>The rounding shown: whole millimetres, else two decimals.</summary>
        public double Accuracy => unitTypeId?.TypeId == UnitTypeId.Millimeters.TypeId ? 1 : 0.01;
    }
}
