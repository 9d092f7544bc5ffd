using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Creates a waterproof run's filled region: on the view in drawings, on a sketch plane in model families.</summary>
    internal static class SmartInsulationWaterDiagnostic
    {
        public static Element Create(Document document, View view, ElementId typeId,
            SmartInsulationViewFrame frame, IList<CurveLoop> loops)
        {
            if (SmartInsulationFamilyContext.IsModelFamily(document))
                return SmartInsulationFamilyContext.CreateRegion(document, typeId, view,
                    frame.ToWorld(new InsulationPoint2(0, 0)), loops);
            return FilledRegion.Create(document, typeId, view.Id, loops);
        }
    }
}
