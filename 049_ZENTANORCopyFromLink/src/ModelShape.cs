/*
 * Builds a comparable signature of a model element from its definition key and points sampled from
 * its geometry and location in a given transform. It also records summed solid volume and face
 * area, the bounding-box center and, for family instances, the placement frame, facing, hand and
 * mirror state. Read builds the signature, and Matches compares two of them with tight tolerances,
 * pairing every point through a CopyMatchIndex. Points come from triangulated faces, meshes,
 * tessellated curves, geometry points and the location, so point counts agree only when both sides
 * are read this way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.CopyFromLink;

/// <summary>Existing model solids/curves/locations used by the verification gate.</summary>
sealed class ModelShape {
	public readonly List<Vector> Points = new List<Vector>();
	public double Volume, Area; public Vector Center; public string Kind; public Frame Frame; public Vector Facing, Hand; public bool Mirrored;

	public static string DefinitionKey(Element e) {
		var type = e.Document.GetElement(e.GetTypeId()); var inst = e as FamilyInstance;
		// An element that is not a family instance adds an empty family name, and an element
		// without a type adds an empty type name.
		return e.GetType().FullName + ":" + Api.Id(e.Category.Id) + ":" + CopyPolicy.Encode(type == null ? "" : type.Name) + CopyPolicy.Encode(inst == null ? "" : inst.Symbol.Family.Name);
	}

	public static ModelShape Read(Element e, Transform transform) {
		var shape = new ModelShape { Kind = DefinitionKey(e) };
		using (var opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false })
		using (var geom = e.get_Geometry(opt)) if (geom != null) shape.ReadGeometry(geom, transform);
		if (e.Location is LocationPoint p) shape.Points.Add(Api.Vector(transform.OfPoint(p.Point)));
		if (e.Location is LocationCurve c) shape.AddCurve(c.Curve, transform);
		// An element with no sampled points throws here, so Matches never receives an empty point
		// list.
		if (shape.Points.Count == 0) throw new InvalidOperationException("No physical geometry or location to verify for " + e.GetType().Name + " " + Api.Id(e.Id) + ".");
		// Center is the bounding-box midpoint on each axis, so X values running from 2 to 6 give
		// 4.
		shape.Center = new Vector((shape.Points.Min(v => v.X) + shape.Points.Max(v => v.X)) / 2, (shape.Points.Min(v => v.Y) + shape.Points.Max(v => v.Y)) / 2, (shape.Points.Min(v => v.Z) + shape.Points.Max(v => v.Z)) / 2);
		if (e is FamilyInstance fi) {
			shape.Frame = Api.Frame(transform).Compose(Api.Frame(fi.GetTransform()));
			shape.Facing = Api.Vector(transform.OfVector(fi.FacingOrientation)); shape.Hand = Api.Vector(transform.OfVector(fi.HandOrientation));
			// A reflecting transform has a negative determinant and flips the flag, so an instance
			// that is not mirrored, read through a reflected link, reads as mirrored.
			shape.Mirrored = fi.Mirrored ^ transform.Determinant < 0;
		}
		return shape;
	}

	private void ReadGeometry(GeometryElement geometry, Transform transform) {
		foreach (var obj in geometry) {
			// Symbol geometry is mapped by the instance transform first and then by the outer one,
			// so nested points land in the same frame as the rest.
			if (obj is GeometryInstance gi) using (var symbol = gi.GetSymbolGeometry()) ReadGeometry(symbol, transform.Multiply(gi.Transform));
			else if (obj is Solid solid) {
				Volume += Math.Abs(solid.Volume);
				// Each face adds its area and the vertices of its triangulation.
				foreach (Face face in solid.Faces) { Area += face.Area; using (var mesh = face.Triangulate()) AddMesh(mesh, transform); }
			} else if (obj is Mesh mesh) AddMesh(mesh, transform);
			else if (obj is Curve curve) AddCurve(curve, transform);
			else if (obj is Autodesk.Revit.DB.Point point) Points.Add(Api.Vector(transform.OfPoint(point.Coord)));
		}
	}

	private void AddMesh(Mesh mesh, Transform transform) { foreach (var v in mesh.Vertices) Points.Add(Api.Vector(transform.OfPoint(v))); }
	private void AddCurve(Curve curve, Transform transform) { foreach (var v in curve.Tessellate()) Points.Add(Api.Vector(transform.OfPoint(v))); }

	public bool Matches(ModelShape other) {
		// Volume and area tolerances are relative, with a floor of 1. A volume of 10 allows a
		// difference of 1e-6, and a volume of 0.5 still allows 1e-7.
		if (other == null || Kind != other.Kind || Points.Count != other.Points.Count || Math.Abs(Volume - other.Volume) > Math.Max(1, Volume) * 1e-7 || Math.Abs(Area - other.Area) > Math.Max(1, Area) * 1e-7) return false;
		var index = new CopyMatchIndex();
		// Keys start at 1, so the 0 that FirstOrDefault returns on no hit means no stored point
		// was found near this one.
		for (int i = 0; i < other.Points.Count; i++) index.Add(i + 1, "", other.Points[i]);
		foreach (Vector point in Points) {
			long key = index.Find("", point).FirstOrDefault();
			if (key == 0) return false;
			index.Consume(key);
		}
		// Elements without a frame match when both frames are null. Family instances also need
		// matching frame, facing, hand and mirror state.
		return Frame == null ? other.Frame == null : Frame.Matches(other.Frame) && Facing.Near(other.Facing, 1e-8) && Hand.Near(other.Hand, 1e-8) && Mirrored == other.Mirrored;
	}
}
