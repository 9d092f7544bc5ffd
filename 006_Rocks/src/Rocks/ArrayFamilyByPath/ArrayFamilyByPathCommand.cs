/*
 * Copies a remembered source element at evenly spaced points along a remembered path of curve
 * elements in a Revit document. Execute only hands the application and document to
 * ArrayByPathController. The controller later calls RunArray with the chosen options and a memory
 * of element unique ids. RunArray resolves those ids, builds placement points on an ArrayPath,
 * then, inside one transaction, copies the source to each point, rotates it and optionally copies
 * its writable parameters. Any failure rolls back every copy made so far. Rotation compares the
 * path tangent's heading with a flattened reference direction taken from the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using InvalidOperationException = System.InvalidOperationException;
using View = Autodesk.Revit.DB.View;

namespace Rocks.ArrayFamilyByPath {
    /// <summary>
    /// Manual mode is needed because RunArray opens, commits and rolls back its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ArrayFamilyByPathCommand : IExternalCommand {
        /// <summary>
        /// With no active document the command fails at once. Otherwise it succeeds as soon as the
        /// controller opens, and the array itself runs later from the options window.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null) {
                message = "Open a Revit document before running this command.";
                return Result.Failed;
            }

            try {
                ArrayByPathController.Open(commandData.Application, uidoc);
                return Result.Succeeded;
            }
            catch (OperationCanceledException) {
                return Result.Cancelled;
            }
            catch (Exception ex) {
                message = ex.Message;
                ZalnetraUi.ShowReport(null, "Array By Path", "Error Details", ex.ToString());
                return Result.Failed;
            }
        }

        /// <summary>
        /// Run from the options window (see ArrayByPathController): copies the remembered source
        /// along the remembered path in one transaction. Failures are thrown to the controller,
        /// which shows them.
        /// </summary>
        internal static void RunArray(UIDocument uidoc, ArrayOptions options, ArraySelectionMemory memory, ArrayOptionsForm form) {
            Document doc = uidoc.Document;
            // An empty stored id skips the lookup, and an id whose element has been deleted
            // resolves to null, so both cases raise the same error.
            Element sourceElement = string.IsNullOrEmpty(memory.SourceUniqueId) ? null : doc.GetElement(memory.SourceUniqueId);
            if (sourceElement == null) {
                throw new InvalidOperationException("The selected element is no longer available.");
            }

            // Path pieces are resolved in their stored order. Any id that does not resolve to a
            // CurveElement becomes null, and the check below then rejects the whole path.
            List<CurveElement> pathCurveElements = memory.PathUniqueIds.Select(id => doc.GetElement(id) as CurveElement).ToList();
            if (pathCurveElements.Any(e => e == null || e.GeometryCurve == null)) {
                throw new InvalidOperationException("The selected path is not a valid Revit curve element.");
            }

            // The ArrayPath is built from the geometry curves in the same order. Its Length and
            // distance-based Evaluate drive every placement point.
            ArrayPath pathCurve = new ArrayPath(pathCurveElements.Select(e => e.GeometryCurve).ToList());
            List<PlacementPoint> points = BuildPlacementPoints(pathCurve, options);
            // The list can only be empty when the removal options drop every point, for example a
            // count of 1 with RemoveFirst set.
            if (points.Count == 0) {
                ZalnetraUi.ShowMessage(form, "Array By Path", "Nothing to Place", "No points remain after removing first/last items.", MessageBoxIcon.Warning);
                return;
            }

            // Origin and direction are measured once, before any copy exists. Each translation is
            // the point minus this origin, so each copy's origin lands exactly on its path point.
            XYZ sourceOrigin = GetElementOrigin(sourceElement, doc.ActiveView);
            XYZ sourceDirection = GetElementReferenceDirection(sourceElement);
            int createdPositions = 0;
            int createdElements = 0;

            // A single transaction covers all positions, so the document keeps either every copy
            // or none.
            using (Transaction tx = new Transaction(doc, "ZALNETRA - Array By Path")) {
                tx.Start();
                try {
                    foreach (PlacementPoint placementPoint in points) {
                        XYZ translation = placementPoint.Point - sourceOrigin;
                        ICollection<ElementId> copiedIds = CopyElementForArray(doc, sourceElement, translation);

                        if (copiedIds == null || copiedIds.Count == 0) {
                            throw new InvalidOperationException("Revit did not return a copied element for the selected source.");
                        }

                        // The rotation turns about a vertical axis through the placement point,
                        // where the copy's origin now sits. Near-zero angles skip the unpin,
                        // rotate and re-pin work.
                        double rotation = GetPlacementRotation(placementPoint.Tangent, sourceDirection, options);
                        if (Math.Abs(rotation) > 1e-9) {
                            RotateCopiedElements(doc, copiedIds, placementPoint.Point, rotation);
                        }

                        if (options.CopyInstanceParameters) {
                            CopyWritableElementParameters(sourceElement, doc, copiedIds);
                        }

                        createdPositions++;
                        createdElements += copiedIds.Count;
                    }
                    tx.Commit();
                } catch {
                    if (tx.GetStatus() == TransactionStatus.Started) {
                        tx.RollBack();
                    }
                    throw;
                }
            }

            // The summary appears only after the transaction has committed and been disposed.
            ZalnetraUi.ShowMessage(form, "Array By Path", "Array Complete", FormatCreatedMessage(createdPositions, createdElements), MessageBoxIcon.Information);
        }

        /// <summary>
        /// A cancelled pick, or a pick that returns no reference, yields the fallback id instead of
        /// throwing.
        /// </summary>
        private static ElementId PickElementId(UIDocument uidoc, Autodesk.Revit.UI.Selection.ISelectionFilter filter, string prompt, ElementId fallbackElementId) {
            try {
                Reference reference = uidoc.Selection.PickObject(ObjectType.Element, filter, prompt);
                return reference == null ? fallbackElementId : reference.ElementId;
            }
            catch (OperationCanceledException) {
                return fallbackElementId;
            }
        }

        /// <summary>
        /// Point index i of n is mapped to the fraction i/(n-1) of the path length, so the first
        /// and last points sit on the path ends. With a count of 4 on a 30 ft path the distances
        /// are 0, 10, 20 and 30. Removing the first and last points leaves 10 and 20, without
        /// re-spacing the rest.
        /// </summary>
        private static List<PlacementPoint> BuildPlacementPoints(ArrayPath curve, ArrayOptions options) {
            int pointCount = GetPointCount(curve, options);
            List<PlacementPoint> points = new List<PlacementPoint>();

            for (int i = 0; i < pointCount; i++) {
                if (options.RemoveFirst && i == 0) {
                    continue;
                }

                if (options.RemoveLast && i == pointCount - 1) {
                    continue;
                }

                // A single point would divide by zero, so it is placed at the start of the path.
                double parameter = pointCount == 1 ? 0.0 : i / (double)(pointCount - 1);
                curve.Evaluate(parameter * curve.Length, out XYZ point, out XYZ tangent);
                points.Add(new PlacementPoint(point, tangent));
            }

            return points;
        }

        /// <summary>
        /// By count, the value is clamped to at least 1. By distance, floor(length / spacing) + 1
        /// points are used, and BuildPlacementPoints then spreads them over the whole length. For
        /// example, 10 ft at 3 ft spacing gives 4 points with an actual gap of about 3.33 ft. Zero
        /// or negative spacing gives one point.
        /// </summary>
        private static int GetPointCount(ArrayPath curve, ArrayOptions options) {
            if (options.Method == ArrayMethod.ByCount) {
                return Math.Max(1, options.Count);
            }

            double spacing = MillimetersToInternalUnits(options.DistanceMillimeters);
            if (spacing <= 0) {
                return 1;
            }

            return Math.Max(1, (int)Math.Floor(curve.Length / spacing) + 1);
        }

        /// <summary>
        /// Revit's internal length unit is the foot, so 304.8 mm converts to 1.0.
        /// </summary>
        private static double MillimetersToInternalUnits(double millimeters) {
            return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// A plain model copy is tried first. If it throws and the source is view-specific with an
        /// owner view, the element is copied within that same view using a translation transform.
        /// Either failure is rethrown with Revit's message and the inner exception kept.
        /// </summary>
        private static ICollection<ElementId> CopyElementForArray(Document doc, Element sourceElement, XYZ translation) {
            try {
                return ElementTransformUtils.CopyElement(doc, sourceElement.Id, translation);
            }
            catch (Exception originalException) {
                View sourceOwnerView = sourceElement.ViewSpecific && sourceElement.OwnerViewId != ElementId.InvalidElementId
                    ? doc.GetElement(sourceElement.OwnerViewId) as View
                    : null;

                if (sourceOwnerView != null) {
                    try {
                        using (CopyPasteOptions options = new CopyPasteOptions()) {
                            return ElementTransformUtils.CopyElements(
                                sourceOwnerView,
                                new List<ElementId> { sourceElement.Id },
                                sourceOwnerView,
                                Transform.CreateTranslation(translation),
                                options);
                        }
                    }
                    catch (Exception viewException) {
                        throw new InvalidOperationException("The selected view-specific element could not be copied. Revit reported: " + viewException.Message, viewException);
                    }
                }

                throw new InvalidOperationException("The selected element could not be copied. Revit reported: " + originalException.Message, originalException);
            }
        }

        /// <summary>
        /// The axis is a one-unit vertical line through the point. Pinned copies are unpinned first
        /// so the rotation is not blocked, and the finally block re-pins them even if the rotation
        /// throws.
        /// </summary>
        private static void RotateCopiedElements(Document doc, ICollection<ElementId> copiedElementIds, XYZ point, double angleRadians) {
            Line axis = Line.CreateBound(point, point + XYZ.BasisZ);
            List<ElementId> temporarilyUnpinnedIds = UnpinElements(doc, copiedElementIds);

            try {
                ElementTransformUtils.RotateElements(doc, copiedElementIds, axis, angleRadians);
            }
            finally {
                RestorePinnedElements(doc, temporarilyUnpinnedIds);
            }
        }

        /// <summary>
        /// Only ids that were actually pinned and successfully unpinned are returned. Failed unpins
        /// are swallowed, so restoring touches only what this code changed.
        /// </summary>
        private static List<ElementId> UnpinElements(Document doc, ICollection<ElementId> elementIds) {
            List<ElementId> unpinnedIds = new List<ElementId>();

            foreach (ElementId elementId in elementIds) {
                Element element = doc.GetElement(elementId);
                if (element == null || !element.Pinned) {
                    continue;
                }

                try {
                    element.Pinned = false;
                    unpinnedIds.Add(elementId);
                }
                catch {
                }
            }

            return unpinnedIds;
        }

        /// <summary>
        /// Elements deleted in the meantime are skipped, and a failed re-pin is ignored so the
        /// rotation's outcome decides success.
        /// </summary>
        private static void RestorePinnedElements(Document doc, IList<ElementId> pinnedElementIds) {
            foreach (ElementId elementId in pinnedElementIds) {
                Element element = doc.GetElement(elementId);
                if (element == null) {
                    continue;
                }

                try {
                    element.Pinned = true;
                }
                catch {
                }
            }
        }

        /// <summary>
        /// The origin is chosen in this order: the curve element's midpoint at normalized parameter
        /// 0.5, the location point, the location curve's midpoint, then the bounding-box centre in
        /// the active view or else in the model. If none of these exists, it throws.
        /// </summary>
        private static XYZ GetElementOrigin(Element element, View activeView) {
            CurveElement curveElement = element as CurveElement;
            if (curveElement != null && curveElement.GeometryCurve != null) {
                return curveElement.GeometryCurve.Evaluate(0.5, true);
            }

            LocationPoint locationPoint = element.Location as LocationPoint;
            if (locationPoint != null) {
                return locationPoint.Point;
            }

            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve != null && locationCurve.Curve != null) {
                return locationCurve.Curve.Evaluate(0.5, true);
            }

            BoundingBoxXYZ box = element.get_BoundingBox(activeView) ?? element.get_BoundingBox(null);
            if (box != null) {
                return new XYZ((box.Min.X + box.Max.X) / 2.0, (box.Min.Y + box.Max.Y) / 2.0, (box.Min.Z + box.Max.Z) / 2.0);
            }

            throw new InvalidOperationException("Could not determine a placement point for the selected element.");
        }

        /// <summary>
        /// For a location point rotated by r, (-sin r, cos r) is the Y axis turned counterclockwise
        /// by r. For example, r = 90° gives (-1, 0). Elements with no usable direction fall back to
        /// +Y.
        /// </summary>
        private static XYZ GetElementReferenceDirection(Element element) {
            FamilyInstance familyInstance = element as FamilyInstance;
            if (familyInstance != null) {
                XYZ facingDirection = GetFlatDirection(familyInstance.FacingOrientation);
                if (facingDirection != null) {
                    return facingDirection;
                }
            }

            CurveElement curveElement = element as CurveElement;
            if (curveElement != null && curveElement.GeometryCurve != null) {
                return GetTangent(curveElement.GeometryCurve, 0.5);
            }

            LocationCurve locationCurve = element.Location as LocationCurve;
            if (locationCurve != null && locationCurve.Curve != null) {
                return GetTangent(locationCurve.Curve, 0.5);
            }

            LocationPoint locationPoint = element.Location as LocationPoint;
            if (locationPoint != null) {
                double rotation = locationPoint.Rotation;
                return new XYZ(-Math.Sin(rotation), Math.Cos(rotation), 0.0);
            }

            return XYZ.BasisY;
        }

        /// <summary>
        /// Without AlignToPath, only the user angle applies. Otherwise the difference between the
        /// path heading and the source heading is added to it. For a source facing +Y (90°) and a
        /// tangent along +X (0°) with a user angle of 0, the result is -90°, a clockwise turn. A
        /// vertical tangent keeps only the user angle.
        /// </summary>
        private static double GetPlacementRotation(XYZ tangent, XYZ sourceDirection, ArrayOptions options) {
            double pickedRotation = DegreeToRadian(options.RotationDegrees);
            if (!options.AlignToPath) {
                return pickedRotation;
            }

            XYZ targetDirection = GetFlatDirection(tangent);
            if (targetDirection == null) {
                return pickedRotation;
            }

            XYZ sourceFlatDirection = GetFlatDirection(sourceDirection) ?? XYZ.BasisY;
            double targetAngle = Math.Atan2(targetDirection.Y, targetDirection.X);
            double sourceAngle = Math.Atan2(sourceFlatDirection.Y, sourceFlatDirection.X);
            return pickedRotation + targetAngle - sourceAngle;
        }

        /// <summary>
        /// The Z component is dropped. Directions with almost no horizontal part return null so
        /// callers can choose a fallback.
        /// </summary>
        private static XYZ GetFlatDirection(XYZ direction) {
            if (direction == null) {
                return null;
            }

            XYZ flat = new XYZ(direction.X, direction.Y, 0.0);
            if (flat.GetLength() < 1e-9) {
                return null;
            }

            return flat.Normalize();
        }

        /// <summary>
        /// The tangent comes from the first derivative at the normalized parameter. A zero
        /// derivative falls back to the start-to-end chord, and a fully degenerate curve returns
        /// +Y. The result is not flattened here.
        /// </summary>
        private static XYZ GetTangent(Curve curve, double normalizedParameter) {
            Autodesk.Revit.DB.Transform derivatives = curve.ComputeDerivatives(normalizedParameter, true);
            XYZ tangent = derivatives.BasisX;

            if (tangent == null || tangent.GetLength() < 1e-9) {
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                tangent = end - start;
            }

            if (tangent.GetLength() < 1e-9) {
                return XYZ.BasisY;
            }

            return tangent.Normalize();
        }

        private static double DegreeToRadian(double degrees) {
            return degrees * Math.PI / 180.0;
        }

        /// <summary>
        /// A copy can return several element ids, and only those matching the source's kind receive
        /// parameter values.
        /// </summary>
        private static void CopyWritableElementParameters(Element source, Document doc, ICollection<ElementId> copiedElementIds) {
            foreach (ElementId elementId in copiedElementIds) {
                Element copiedElement = doc.GetElement(elementId);
                if (!IsSameElementKind(source, copiedElement)) {
                    continue;
                }

                CopyWritableElementParameters(source, copiedElement);
            }
        }

        /// <summary>
        /// Category ids are compared when both elements have a category. Otherwise the runtime
        /// types must match exactly.
        /// </summary>
        private static bool IsSameElementKind(Element source, Element target) {
            if (source == null || target == null) {
                return false;
            }

            if (source.Category == null || target.Category == null) {
                return source.GetType() == target.GetType();
            }

            return source.Category.Id == target.Category.Id;
        }

        /// <summary>
        /// Parameters are matched by definition name. Only writable source values that have a value
        /// and a writable target of the same storage type are set, and any other storage type is
        /// left untouched by the switch.
        /// </summary>
        private static void CopyWritableElementParameters(Element source, Element target) {
            foreach (Parameter sourceParameter in source.Parameters) {
                if (sourceParameter == null || sourceParameter.Definition == null || sourceParameter.IsReadOnly || !sourceParameter.HasValue) {
                    continue;
                }

                Parameter targetParameter = target.LookupParameter(sourceParameter.Definition.Name);
                if (targetParameter == null || targetParameter.IsReadOnly || targetParameter.StorageType != sourceParameter.StorageType) {
                    continue;
                }

                try {
                    switch (sourceParameter.StorageType) {
                        case StorageType.Double:
                            targetParameter.Set(sourceParameter.AsDouble());
                            break;
                        case StorageType.Integer:
                            targetParameter.Set(sourceParameter.AsInteger());
                            break;
                        case StorageType.String:
                            targetParameter.Set(sourceParameter.AsString());
                            break;
                        case StorageType.ElementId:
                            targetParameter.Set(sourceParameter.AsElementId());
                            break;
                    }
                }
                catch {
                    // Ignore parameters that cannot be copied between related element types.
                }
            }
        }

        /// <summary>
        /// Equal counts mean each position produced one element. Otherwise both numbers are shown,
        /// for example 5 positions containing 10 copied elements.
        /// </summary>
        private static string FormatCreatedMessage(int createdPositions, int createdElements) {
            if (createdPositions == createdElements) {
                return string.Format("Created {0} copy/copies.", createdPositions);
            }

            return string.Format("Created {0} array position(s) containing {1} copied element(s).", createdPositions, createdElements);
        }

        /// <summary>
        /// Pairs a placement point with the path tangent at that distance, both fixed at
        /// construction.
        /// </summary>
        private class PlacementPoint {
            public PlacementPoint(XYZ point, XYZ tangent) {
                Point = point;
                Tangent = tangent;
            }

            public XYZ Point { get; private set; }
            public XYZ Tangent { get; private set; }
        }
    }
}
