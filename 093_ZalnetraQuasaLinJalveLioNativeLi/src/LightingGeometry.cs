/*
 * Finds references that Revit dimensions can attach to: a pair of family centre planes for a
 * lighting fixture, and planar faces of target elements such as walls. CentreReferences picks the
 * fixture's Left/Right or Front/Back centre planes, whichever lines up with the required axis in
 * the view plane. TargetFaces collects planar faces of the targets with their extents along the
 * view's right and up directions. Candidates then keeps the faces facing along an axis whose
 * extent spans the fixture centre, and orders them nearest first. Stable reference strings serve
 * as identity keys throughout, and the shared constants set what counts as aligned.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    /// <summary>
    /// The outcome of a centre-reference search. When Reason is set, References stays empty.
    /// Alignment is the absolute cosine between the chosen family basis and the required axis,
    /// rounded to six places.
    /// </summary>
    internal sealed class LightingCentreReference
    {
        internal string Type;
        internal double Alignment;
        internal string Reason;
        internal readonly List<Reference> References = new List<Reference>();
    }

    /// <summary>
    /// A planar face with its unit normal, an origin on its plane and the min/max of its boundary
    /// points projected onto the right and up directions. Priority is 0 for host side faces and 1
    /// for faces read from general geometry, and lower sorts first.
    /// </summary>
    internal sealed class LightingFaceRecord
    {
        internal Reference Reference;
        internal string StableKey;
        internal long ElementId;
        internal XYZ Normal;
        internal XYZ Origin;
        internal double RightMin;
        internal double RightMax;
        internal double UpMin;
        internal double UpMax;
        internal int Priority;
    }

    /// <summary>
    /// SignedDistance is measured along the search axis from the fixture centre to the face plane,
    /// so its sign tells which side the face lies on.
    /// </summary>
    internal sealed class LightingFaceCandidate
    {
        internal LightingFaceRecord Face;
        internal double SignedDistance;
        internal double Alignment;
    }

    internal static class LightingGeometry
    {
        /// <summary>
        /// The minimum absolute cosine for two directions to count as parallel, which is about 0.81
        /// degrees, since acos(0.9999) ≈ 0.01414 rad.
        /// </summary>
        internal const double AxisAlignmentCos = 0.9999;
        internal const double VectorTolerance = 1e-9;

        internal static long IdNumber(ElementId id) { return id.Value; }
        internal static double MillimetersToFeet(double millimeters) { return UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters); }
        internal static double FeetToMillimeters(double feet) { return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters); }
        /// <summary>
        /// Returns null for a null vector, for one of near-zero length, or when Revit's
        /// normalisation throws, so callers can treat null as "no usable direction".
        /// </summary>
        internal static XYZ Normalize(XYZ vector)
        {
            if (vector == null || vector.GetLength() <= VectorTolerance) return null;
            try { return vector.Normalize(); } catch (Exception) { return null; }
        }
        /// <summary>
        /// Removes the component along the unit normal and normalises the rest. For example,
        /// (1,0,1) with normal (0,0,1) gives (1,0,0). A vector parallel to the normal gives null.
        /// </summary>
        internal static XYZ ProjectVector(XYZ vector, XYZ normal) { return Normalize(vector.Subtract(normal.Multiply(vector.DotProduct(normal)))); }
        /// <summary>
        /// Orthogonal projection of a point onto the plane through origin with the given unit
        /// normal.
        /// </summary>
        internal static XYZ ProjectPoint(XYZ point, XYZ origin, XYZ normal) { return point.Subtract(normal.Multiply(point.Subtract(origin).DotProduct(normal))); }
        /// <summary>
        /// Tries sources in this order: the family transform origin, a location point, the midpoint
        /// of a location curve (normalised parameter 0.5), then the bounding-box centre in the view
        /// and then in the model. Returns null if none is available.
        /// </summary>
        internal static XYZ CentreOf(Element element, View view)
        {
            FamilyInstance family = element as FamilyInstance;
            if (family != null) { try { return family.GetTransform().Origin; } catch (Exception) { } }
            LocationPoint point = element.Location as LocationPoint;
            if (point != null) return point.Point;
            LocationCurve curve = element.Location as LocationCurve;
            if (curve != null) return curve.Curve.Evaluate(0.5, true);
            BoundingBoxXYZ box = null;
            try { box = element.get_BoundingBox(view); } catch (Exception) { }
            if (box == null) { try { box = element.get_BoundingBox(null); } catch (Exception) { } }
            if (box != null) return box.Min.Add(box.Max).Multiply(0.5);
            return null;
        }
        /// <summary>
        /// The stable representation serves as a comparable identity for a reference. Null means
        /// the reference cannot be keyed.
        /// </summary>
        internal static string ReferenceKey(Document document, Reference reference)
        {
            if (reference == null) return null;
            try { return reference.ConvertToStableRepresentation(document); } catch (Exception) { return null; }
        }
        /// <summary>
        /// Builds an order-independent key for a set of references: keys {"b","a"} give "a\nb".
        /// Returns null if any reference has no key, if any key repeats, or if fewer than two
        /// remain.
        /// </summary>
        internal static string CollectionKey(Document document, IEnumerable<Reference> references)
        {
            List<string> keys = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Reference reference in references)
            {
                string key = ReferenceKey(document, reference);
                if (key == null || !seen.Add(key)) return null;
                keys.Add(key);
            }
            if (keys.Count < 2) return null;
            keys.Sort(StringComparer.Ordinal);
            return string.Join("\n", keys);
        }
        /// <summary>
        /// Returns the family's references of one type, deduplicated by stable key. References
        /// without a key are dropped, and the list is empty if Revit throws or returns null.
        /// </summary>
        private static List<Reference> FamilyRefs(Document document, FamilyInstance family, FamilyInstanceReferenceType type)
        {
            List<Reference> result = new List<Reference>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            IList<Reference> source;
            try { source = family.GetReferences(type); } catch (Exception) { return result; }
            if (source == null) return result;
            foreach (Reference reference in source)
            {
                string key = ReferenceKey(document, reference);
                if (key != null && seen.Add(key)) result.Add(reference);
            }
            return result;
        }
        /// <summary>
        /// Compares the family X basis (paired with the Left/Right references) and Y basis (paired
        /// with the Front/Back references) against requiredAxis. Each basis is first projected into
        /// the view plane. A value of -1 marks a side with no references or no usable projection.
        /// Ties go to Left/Right. Rounding happens before the threshold test, so 0.99989996 rounds
        /// to 0.9999 and passes. On a rotation failure, Type and Alignment are still filled in for
        /// reporting.
        /// </summary>
        internal static LightingCentreReference CentreReferences(Document document, Element element, XYZ requiredAxis, XYZ viewNormal)
        {
            LightingCentreReference result = new LightingCentreReference();
            FamilyInstance family = element as FamilyInstance;
            if (family == null) { result.Reason = "Element A is not a FamilyInstance."; return result; }
            List<Reference> left = FamilyRefs(document, family, FamilyInstanceReferenceType.CenterLeftRight);
            List<Reference> front = FamilyRefs(document, family, FamilyInstanceReferenceType.CenterFrontBack);
            if (left.Count == 0 && front.Count == 0) { result.Reason = "The family exposes neither Center (Left/Right) nor Center (Front/Back) as dimensionable references."; return result; }
            XYZ basisX, basisY; double leftAlignment, frontAlignment; bool useLeft;
            // A basis parallel to the view normal projects to null, and that side then scores -1.
            try { Transform transform = family.GetTransform(); basisX = ProjectVector(transform.BasisX, viewNormal); basisY = ProjectVector(transform.BasisY, viewNormal); }
            catch (Exception e) { result.Reason = "Could not read the family orientation: " + e.Message; return result; }
            leftAlignment = left.Count > 0 && basisX != null ? Math.Abs(basisX.DotProduct(requiredAxis)) : -1;
            frontAlignment = front.Count > 0 && basisY != null ? Math.Abs(basisY.DotProduct(requiredAxis)) : -1;
            if (leftAlignment < 0 && frontAlignment < 0) { result.Reason = "No usable centre reference was found in the view plane."; return result; }
            useLeft = leftAlignment >= frontAlignment;
            result.Type = useLeft ? "Center (Left/Right)" : "Center (Front/Back)";
            result.Alignment = Math.Round(useLeft ? leftAlignment : frontAlignment, 6);
            if (result.Alignment < AxisAlignmentCos) { result.Reason = "The family centre planes are rotated relative to the active view; a strict horizontal/vertical Revit dimension cannot use them."; return result; }
            result.References.AddRange(useLeft ? left : front); return result;
        }
        /// <summary>
        /// Collects points from tessellated edge loops. If a curve will not tessellate, its two
        /// endpoints are used instead. If no points come out at all, the vertices of the face
        /// triangulation are used.
        /// </summary>
        private static List<XYZ> BoundaryPoints(PlanarFace face)
        {
            List<XYZ> points = new List<XYZ>();
            try
            {
                foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                    foreach (Curve curve in loop)
                    {
                        try { points.AddRange(curve.Tessellate()); }
                        catch (Exception) { try { points.Add(curve.GetEndPoint(0)); points.Add(curve.GetEndPoint(1)); } catch (Exception) { } }
                    }
            }
            catch (Exception) { }
            if (points.Count > 0) return points;
            try { foreach (XYZ point in face.Triangulate().Vertices) points.Add(point); } catch (Exception) { }
            return points;
        }
        /// <summary>
        /// Walks solids and, recursively, nested instance geometry, and yields only the planar
        /// faces. Other face types are skipped.
        /// </summary>
        private static IEnumerable<PlanarFace> PlanarFaces(GeometryElement geometry)
        {
            if (geometry == null) yield break;
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                if (solid != null) foreach (object entry in solid.Faces) { PlanarFace face = entry as PlanarFace; if (face != null) yield return face; }
                GeometryInstance instance = item as GeometryInstance;
                if (instance != null) { GeometryElement instanceGeometry = null; try { instanceGeometry = instance.GetInstanceGeometry(); } catch (Exception) { } foreach (PlanarFace face in PlanarFaces(instanceGeometry)) yield return face; }
            }
        }
        /// <summary>
        /// Skips the face when the reference or face is null, the key is missing or the key is
        /// already recorded, so the first caller to add a face fixes its priority. Extents come
        /// from dot products of the boundary points with right and up. For example, points (0,0,0)
        /// and (2,0,3) with right (1,0,0) and up (0,0,1) give a right range of 0..2 and an up range
        /// of 0..3.
        /// </summary>
        private static void AddFace(Document document, List<LightingFaceRecord> records, HashSet<string> seen, Element element, Reference reference, PlanarFace face, int priority, XYZ right, XYZ up)
        {
            if (reference == null || face == null) return;
            string key = ReferenceKey(document, reference); if (key == null || seen.Contains(key)) return;
            XYZ normal = Normalize(face.FaceNormal); List<XYZ> points = BoundaryPoints(face); if (normal == null || points.Count == 0) return;
            LightingFaceRecord record = new LightingFaceRecord { Reference = reference, StableKey = key, ElementId = IdNumber(element.Id), Normal = normal, Origin = face.Origin, Priority = priority, RightMin = double.PositiveInfinity, RightMax = double.NegativeInfinity, UpMin = double.PositiveInfinity, UpMax = double.NegativeInfinity };
            foreach (XYZ point in points) { double r = point.DotProduct(right), u = point.DotProduct(up); record.RightMin = Math.Min(record.RightMin, r); record.RightMax = Math.Max(record.RightMax, r); record.UpMin = Math.Min(record.UpMin, u); record.UpMax = Math.Max(record.UpMax, u); }
            records.Add(record); seen.Add(key);
        }
        /// <summary>
        /// Host side faces are added first with priority 0. When the same face comes back from the
        /// general geometry pass, the shared seen set skips it, so it keeps priority 0.
        /// ComputeReferences is required because a face without a reference is dropped by AddFace.
        /// </summary>
        internal static List<LightingFaceRecord> TargetFaces(Document document, IEnumerable<Element> targets, XYZ right, XYZ up)
        {
            List<LightingFaceRecord> records = new List<LightingFaceRecord>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Options options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
            foreach (Element target in targets)
            {
                HostObject host = target as HostObject;
                if (host != null) foreach (ShellLayerType layer in new[] { ShellLayerType.Exterior, ShellLayerType.Interior })
                {
                    IList<Reference> references = null; try { references = HostObjectUtils.GetSideFaces(host, layer); } catch (Exception) { }
                    if (references == null) continue;
                    foreach (Reference reference in references)
                    {
                        PlanarFace face = null;
                        try { face = target.GetGeometryObjectFromReference(reference) as PlanarFace; } catch (Exception) { }
                        AddFace(document, records, seen, target, reference, face, 0, right, up);
                    }
                }
                GeometryElement geometry = null; try { geometry = target.get_Geometry(options); } catch (Exception) { }
                if (geometry == null) continue;
                foreach (PlanarFace face in PlanarFaces(geometry)) AddFace(document, records, seen, target, face.Reference, face, 1, right, up);
            }
            return records;
        }
        /// <summary>
        /// plane is the centre's coordinate along perpendicular. It is compared with the up or
        /// right extent chosen by alongUp, so perpendicular must be the direction those extents
        /// were measured along.
        /// </summary>
        internal static List<LightingFaceCandidate> Candidates(IEnumerable<LightingFaceRecord> faces, XYZ centre, XYZ axis, XYZ perpendicular, bool alongUp)
        {
            double plane = centre.DotProduct(perpendicular);
            double bounds = MillimetersToFeet(10), epsilon = MillimetersToFeet(1);
            List<LightingFaceCandidate> result = new List<LightingFaceCandidate>();
            foreach (LightingFaceRecord face in faces)
            {
                double alignment = Math.Abs(face.Normal.DotProduct(axis)); if (alignment < AxisAlignmentCos) continue;
                double min = alongUp ? face.UpMin : face.RightMin, max = alongUp ? face.UpMax : face.RightMax;
                // Allows 10 mm of slack, so a face whose edge stops just short of the centre line
                // still counts.
                if (plane < min - bounds || plane > max + bounds) continue;
                double denominator = face.Normal.DotProduct(axis); if (Math.Abs(denominator) <= VectorTolerance) continue;
                // The distance along axis from the centre to the face plane. For normal (1,0,0),
                // origin (5,0,0) and centre (2,0,0), axis (1,0,0) gives 3 and axis (-1,0,0) gives
                // -3.
                double signed = face.Normal.DotProduct(face.Origin.Subtract(centre)) / denominator;
                // Faces within 1 mm of the centre are dropped, since they would give a near-zero
                // dimension.
                if (Math.Abs(signed) <= epsilon) continue;
                result.Add(new LightingFaceCandidate { Face = face, SignedDistance = signed, Alignment = alignment });
            }
            // Orders by absolute distance, then by lower Priority, then by higher Alignment.
            result.Sort(delegate(LightingFaceCandidate a, LightingFaceCandidate b) { int c = Math.Abs(a.SignedDistance).CompareTo(Math.Abs(b.SignedDistance)); if (c != 0) return c; c = a.Face.Priority.CompareTo(b.Face.Priority); if (c == 0) return b.Alignment.CompareTo(a.Alignment); return c; });
            return result;
        }
    }
}
