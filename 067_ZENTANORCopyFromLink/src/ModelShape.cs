/*
 * Builds a comparable fingerprint of an element under a given transform. It holds a definition
 * key, total solid volume and face area, and points sampled from meshes, curves, points and the
 * location, plus their bounding-box center. For family instances it also holds the placement
 * frame, facing, hand and mirrored flag. Read builds the fingerprint. Matches requires an equal
 * key and point count, volume and area within a relative tolerance, a one-to-one pairing of
 * points, and equal orientation data.
 */
namespace ZENTANOR.CopyFromLink;

using Autodesk.Revit.DB;

internal sealed class ModelShape
{
    public double Volume, Area;
    public Vector Center = null!;
    public string Kind = "";
    public readonly List<Vector> Points = new();
    public Frame? Frame;
    public Vector Facing = null!, Hand = null!;
    public bool Mirrored;

    public static string DefinitionKey(Element e)
    {
        var type = e.Document.GetElement(e.GetTypeId());
        // The key combines the runtime type, category id, encoded type name and family name.
        // Elements that are not family instances contribute an empty family part.
        return e.GetType().FullName + ":" + Api.Id(e.Category.Id) + ":" + CopyPolicy.Encode(type?.Name ?? "")
            + CopyPolicy.Encode(e is FamilyInstance fi ? fi.Symbol.Family.Name : "");
    }

    public static ModelShape Read(Element e, Transform transform)
    {
        var shape = new ModelShape { Kind = DefinitionKey(e) };
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine,
            ComputeReferences = false, IncludeNonVisibleObjects = false };
        using var geometry = e.get_Geometry(options);
        if (geometry is not null) shape.ReadGeometry(geometry, transform);

        if (e.Location is LocationPoint lp) shape.Points.Add(Api.Vector(transform.OfPoint(lp.Point)));
        if (e.Location is LocationCurve lc) shape.AddCurve(lc.Curve, transform);
        // An element with neither geometry nor a point or curve location cannot be verified and
        // throws.
        if (shape.Points.Count == 0) throw new InvalidOperationException(
            "No physical geometry or location to verify for " + e.GetType().Name + " " + Api.Id(e.Id) + ".");
        // The center is the midpoint of the axis-aligned extent. For example, X values running
        // from 2 to 10 give a center X of 6.
        shape.Center = new Vector((shape.Points.Min(v => v.X) + shape.Points.Max(v => v.X)) / 2,
            (shape.Points.Min(v => v.Y) + shape.Points.Max(v => v.Y)) / 2,
            (shape.Points.Min(v => v.Z) + shape.Points.Max(v => v.Z)) / 2);
        // The link frame is composed with the instance's own transform, and facing and hand are
        // carried into the same space.
        if (e is FamilyInstance fi) { shape.Frame = Api.Frame(transform).Compose(Api.Frame(fi.GetTransform()));
            shape.Facing = Api.Vector(transform.OfVector(fi.FacingOrientation));
            shape.Hand = Api.Vector(transform.OfVector(fi.HandOrientation));
            // Two reflections cancel out, so a mirrored instance under a reflecting transform
            // records Mirrored as false.
            shape.Mirrored = fi.Mirrored ^ transform.Determinant < 0; }
        return shape;
    }

    private void ReadGeometry(GeometryElement geometry, Transform transform)
    {
        foreach (var o in geometry)
            if (o is GeometryInstance instance) { using var symbol = instance.GetSymbolGeometry();
                // Nested symbol geometry is read recursively using the combined transform, so its
                // points land in the same space as the direct geometry.
                ReadGeometry(symbol, transform.Multiply(instance.Transform)); }
            else if (o is Solid solid) { Volume += Math.Abs(solid.Volume);
                // Volume is summed as an absolute value. Each face is triangulated so its mesh
                // vertices join the point sample.
                foreach (Face face in solid.Faces) { Area += face.Area; using var mesh = face.Triangulate(); AddMesh(mesh, transform); } }
            else if (o is Mesh mesh) AddMesh(mesh, transform);
            else if (o is Curve curve) AddCurve(curve, transform);
            else if (o is Autodesk.Revit.DB.Point point) Points.Add(Api.Vector(transform.OfPoint(point.Coord)));
    }

    private void AddMesh(Mesh mesh, Transform transform)
    { foreach (var v in mesh.Vertices) Points.Add(Api.Vector(transform.OfPoint(v))); }

    private void AddCurve(Curve curve, Transform transform)
    { foreach (var v in curve.Tessellate()) Points.Add(Api.Vector(transform.OfPoint(v))); }

    public bool Matches(ModelShape? other)
    {
        if (other is null || Kind != other.Kind || Points.Count != other.Points.Count
            || Math.Abs(Volume - other.Volume) > Math.Max(1, Volume) * 1e-7
            || Math.Abs(Area - other.Area) > Math.Max(1, Area) * 1e-7) return false;

        var index = new CopyMatchIndex();
        // Indexes start at 1 because a Find result of 0 from FirstOrDefault means no match.
        for (var i = 0; i < other.Points.Count; i++) index.Add(i + 1, "", other.Points[i]);
        foreach (var point in Points)
        {
            var id = index.Find("", point).FirstOrDefault();
            if (id == 0) return false;
            // Consuming each found point means repeated coordinates must occur the same number of
            // times in both shapes.
            index.Consume(id);
        }
        // Frame is null only for elements that are not family instances, so both shapes must agree
        // on that before their orientations are compared.
        return Frame is null
            ? other.Frame is null
            : Frame.Matches(other.Frame) && Facing.Near(other.Facing, 1e-8)
                && Hand.Near(other.Hand, 1e-8) && Mirrored == other.Mirrored;
    }
}
