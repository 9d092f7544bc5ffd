/*
 * Collects the vertical planar faces of a room boundary element from the Revit model and wraps
 * each one as an IRoomFace that reports geometry in model coordinates. RoomGeometrySource's
 * constructor either accepts a straight room separation line or walks the element through
 * CollectElement and CollectGeometry. That walk covers its view-specific geometry, wall side
 * faces, stacked wall members, curtain panels and mullions, and family sub-components. Faces found
 * inside instance geometry are wrapped in a WorldRoomFace that carries the accumulated instance
 * transform, while faces already in model coordinates use DirectRoomFace. Shared key sets drop
 * duplicate faces across all these paths, and failures that do not stop the walk are written to
 * GeometryNotes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions {
	/// <summary>
	/// Passes every call straight to the Revit face, for faces whose coordinates are already in the
	/// model frame; the reference is supplied separately so a wall side face keeps the reference it
	/// was looked up by.
	/// </summary>
	internal sealed class DirectRoomFace : IRoomFace {
		private readonly PlanarFace face;
		private readonly Reference reference;

		internal DirectRoomFace(PlanarFace face, Reference reference) {
			this.face = face;
			this.reference = reference;
		}

		public Reference Reference {
			get { return reference; }
		}

		public XYZ Origin {
			get { return face.Origin; }
		}

		public XYZ FaceNormal {
			get { return face.FaceNormal; }
		}

		/// <summary>
		/// Yields one fully built list per loop and reads the face's loops again on each
		/// enumeration, so iterating twice wraps the edges twice.
		/// </summary>
		public IEnumerable<IEnumerable<IRoomEdge>> EdgeLoops {
			get {
				foreach (EdgeArray loop in face.EdgeLoops) {
					var edges = new List<IRoomEdge>();
					foreach (Edge edge in loop) {
						edges.Add(new DirectRoomEdge(edge));
					}
					yield return edges;
				}
			}
		}

		public IntersectionResult Project(XYZ point) {
			return face.Project(point);
		}

		public bool IsInside(UV point) {
			return face.IsInside(point);
		}
	}

	/// <summary>
	/// Presents a face of instance symbol geometry in model coordinates: outgoing points and
	/// normals go through the transform, incoming points go through its inverse, which is computed
	/// once in the constructor.
	/// </summary>
	internal sealed class WorldRoomFace : IRoomFace {
		private readonly PlanarFace face;
		private readonly Transform transform;
		private readonly Transform inverse;

		internal WorldRoomFace(PlanarFace face, Transform transform) {
			this.face = face;
			this.transform = transform;
			inverse = transform.Inverse;
		}

		public Reference Reference {
			get { return face.Reference; }
		}

		public XYZ Origin {
			get { return transform.OfPoint(face.Origin); }
		}

		public XYZ FaceNormal {
			// Renormalizes after mapping the normal; with the rigid transforms CollectGeometry
			// admits, this only removes rounding drift.
			get { return transform.OfVector(face.FaceNormal).Normalize(); }
		}

		public IEnumerable<IEnumerable<IRoomEdge>> EdgeLoops {
			get {
				foreach (EdgeArray loop in face.EdgeLoops) {
					var edges = new List<IRoomEdge>();
					foreach (Edge edge in loop) {
						edges.Add(new WorldRoomEdge(edge, transform));
					}
					yield return edges;
				}
			}
		}

		/// <summary>
		/// Maps the model point into the face's own frame before projecting; the returned distance
		/// matches model space because only rigid transforms reach this class, and the returned UV
		/// is in the face's parameters, which is what IsInside expects.
		/// </summary>
		public IntersectionResult Project(XYZ point) {
			return face.Project(inverse.OfPoint(point));
		}

		public bool IsInside(UV point) {
			return face.IsInside(point);
		}
	}

	/// <summary>
	/// Holds everything gathered for one boundary element: Faces has one entry per distinct key,
	/// MaterialFaces holds the faces reached without passing through a door, and MajorFaces holds
	/// every vertical wall side face found, repeats included.
	/// </summary>
	internal sealed class RoomGeometrySource {
		internal readonly Element Element;
		internal readonly long Id;
		internal readonly List<IRoomFace> Faces = new List<IRoomFace>();
		internal readonly List<IRoomFace> MaterialFaces = new List<IRoomFace>();
		internal readonly List<IRoomFace> MajorFaces = new List<IRoomFace>();
		internal Curve SeparationCurve;
		internal int NestedInstances;
		internal bool CurtainComponents;
		internal readonly List<string> GeometryNotes = new List<string>();
		internal readonly List<long> CurtainDoorIds = new List<long>();
		/// <summary>
		/// Keeps the options, geometry and face objects referenced for the life of this source,
		/// alongside the wrappers that point into them.
		/// </summary>
		private readonly List<object> keepAlive = new List<object>();
		/// <summary>
		/// Ids of elements already walked, so a shared sub-component or a cycle between components
		/// is visited once.
		/// </summary>
		private readonly HashSet<long> seenElements = new HashSet<long>();
		/// <summary>
		/// faceKeys and materialKeys dedupe independently, so a face first met below a door can
		/// still join MaterialFaces later when it is reached from another path.
		/// </summary>
		private readonly HashSet<string> faceKeys = new HashSet<string>(StringComparer.Ordinal);
		private readonly HashSet<string> materialKeys = new HashSet<string>(StringComparer.Ordinal);

		internal RoomGeometrySource(Element element, View view) {
			Element = element;
			Id = RoomRevitIdentity.Number(element.Id);
			// Links are rejected before anything else, including the curve check below.
			if (element is RevitLinkInstance) {
				throw new RoomUnsupportedException("Boundary is in an RVT link. Linked references are not supported.");
			}
			var curve = element as CurveElement;
			if (curve != null) {
				if (curve.Category == null || RoomRevitIdentity.Number(curve.Category.Id) != (long)BuiltInCategory.OST_RoomSeparationLines) {
					throw new RoomUnsupportedException("Boundary curve is not a room separation line.");
				}
				SeparationCurve = curve.GeometryCurve;
				// A separation line contributes no faces; it is accepted only as a straight Line
				// with a stable reference, and the constructor then returns without walking any
				// geometry.
				if (!(SeparationCurve is Line) || RoomRevitIdentity.Stable(SeparationCurve.Reference, element.Document) == null) {
					throw new RoomUnsupportedException("Room separation line has no usable straight reference.");
				}
				return;
			}
			CollectElement(element, view, 0, true);
			// Reached only for non-curve elements; an element that yields no usable vertical face
			// after the full walk is unsupported.
			if (Faces.Count == 0) {
				throw new RoomUnsupportedException("Boundary has no referenceable vertical planar faces in this plan.");
			}
		}

		/// <summary>
		/// Walks one element and then its related components at depth + 1, failing past 24 levels;
		/// materialAllowed is cleared once a door is reached and stays cleared for everything below
		/// it.
		/// </summary>
		private void CollectElement(Element element, View view, int depth, bool materialAllowed) {
			if (depth > 24) {
				throw new RoomUnsupportedException("Model component nesting exceeds the safe traversal limit.");
			}
			long id = RoomRevitIdentity.Number(element.Id);
			if (!seenElements.Add(id)) {
				return;
			}
			bool doorHost = element.Category != null && RoomRevitIdentity.Number(element.Category.Id) == (long)BuiltInCategory.OST_Doors;
			if (doorHost) {
				CurtainDoorIds.Add(id);
			}
			materialAllowed = materialAllowed && !doorHost;
			// Reading geometry for the given view limits collection to what that view shows, and
			// computing references lets each face be keyed.
			Options options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false, View = view };
			keepAlive.Add(options);
			GeometryElement geometry = null;
			try {
				geometry = element.get_Geometry(options);
			} catch (Exception ex) {
				GeometryNotes.Add("Element " + id + ": " + ex.Message);
			}
			if (geometry != null) {
				keepAlive.Add(geometry);
				CollectGeometry(geometry, null, 0, materialAllowed);
			}
			var wall = element as Wall;
			if (wall != null) {
				foreach (ShellLayerType layer in new ShellLayerType[] { ShellLayerType.Exterior, ShellLayerType.Interior }) {
					try {
						// Each side-face reference is resolved back to its face; non-planar faces,
						// faces whose normal Z exceeds 1e-6, and references without a stable key
						// are skipped.
						IList<Reference> sideFaces = HostObjectUtils.GetSideFaces(wall, layer);
						foreach (Reference sideReference in sideFaces) {
							Element sideElement = wall.Document.GetElement(sideReference.ElementId);
							PlanarFace sideFace = sideElement == null ? null : sideElement.GetGeometryObjectFromReference(sideReference) as PlanarFace;
							if (sideFace == null || Math.Abs(sideFace.FaceNormal.Z) > 0.000001) {
								continue;
							}
							string key = RoomRevitIdentity.Stable(sideReference, wall.Document);
							if (key == null) {
								continue;
							}
							var direct = new DirectRoomFace(sideFace, sideReference);
							keepAlive.Add(sideReference);
							keepAlive.Add(sideFace);
							// Added to MajorFaces before the duplicate check, so a face that is
							// also found in the element geometry appears here and only once in
							// Faces.
							MajorFaces.Add(direct);
							if (faceKeys.Add(key)) {
								Faces.Add(direct);
							}
							if (materialAllowed && materialKeys.Add(key)) {
								MaterialFaces.Add(direct);
							}
						}
					} catch (Exception ex) {
						GeometryNotes.Add("Major side faces " + id + ": " + ex.Message);
					}
				}
			}
			var components = new List<ElementId>();
			if (wall != null) {
				try {
					// Stacked members, curtain panels and mullions, and family sub-components all
					// go into one list, and each is walked as its own element; a failing lookup is
					// noted without blocking the others.
					if (wall.WallType.Kind == WallKind.Stacked) {
						components.AddRange(wall.GetStackedWallMemberIds());
					}
				} catch (Exception ex) {
					GeometryNotes.Add("Stacked wall " + id + ": " + ex.Message);
				}
				try {
					CurtainGrid grid = wall.CurtainGrid;
					if (grid != null) {
						CurtainComponents = true;
						components.AddRange(grid.GetPanelIds());
						components.AddRange(grid.GetMullionIds());
					}
				} catch (Exception ex) {
					GeometryNotes.Add("Curtain wall " + id + ": " + ex.Message);
				}
			}
			var instance = element as FamilyInstance;
			if (instance != null) {
				try {
					components.AddRange(instance.GetSubComponentIds());
				} catch (Exception ex) {
					GeometryNotes.Add("Family instance " + id + ": " + ex.Message);
				}
			}
			foreach (ElementId componentId in components) {
				Element component = element.Document.GetElement(componentId);
				if (component != null) {
					CollectElement(component, view, depth + 1, materialAllowed);
				}
			}
		}

		/// <summary>
		/// Accepts a transform when each basis vector has unit squared length and each pair has a
		/// zero dot product, both within 1e-7; for example, a BasisX of (2,0,0) has squared length
		/// 4 and fails. The origin is not checked, and a mirrored basis passes.
		/// </summary>
		private static bool RigidTransform(Transform transform) {
			XYZ[] basis = { transform.BasisX, transform.BasisY, transform.BasisZ };
			for (int index = 0; index < basis.Length; index++) {
				if (Math.Abs(basis[index].DotProduct(basis[index]) - 1.0) > 0.0000001) {
					return false;
				}
				for (int other = index + 1; other < basis.Length; other++) {
					if (Math.Abs(basis[index].DotProduct(basis[other])) > 0.0000001) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Recurses with the accumulated transform, where null means the model frame; depth counts
		/// geometry nesting only and restarts at 0 for each element.
		/// </summary>
		private void CollectGeometry(GeometryElement geometry, Transform transform, int depth, bool materialAllowed) {
			if (depth > 24) {
				throw new RoomUnsupportedException("Geometry nesting exceeds the safe traversal limit.");
			}
			foreach (GeometryObject item in geometry) {
				Solid solid = item as Solid;
				if (solid != null) {
					foreach (Face face in solid.Faces) {
						PlanarFace planar = face as PlanarFace;
						if (planar == null) {
							continue;
						}
						// Top-level faces keep their own reference, while faces inside instances
						// are wrapped first, so the vertical test below uses the transformed
						// normal of a rotated instance.
						IRoomFace candidate = transform == null ? new DirectRoomFace(planar, planar.Reference) : (IRoomFace)new WorldRoomFace(planar, transform);
						if (Math.Abs(candidate.FaceNormal.Z) > 0.000001) {
							continue;
						}
						string key = RoomRevitIdentity.Stable(candidate.Reference, Element.Document);
						// A face without a stable key is identified by the sorted stable keys of
						// its edges, so loop and edge order cannot change the key; edge keys b and
						// a give edges:a|b. A face with no keyed edge is skipped.
						if (key == null) {
							var edgeKeys = new List<string>();
							foreach (IEnumerable<IRoomEdge> loop in candidate.EdgeLoops) {
								foreach (IRoomEdge edge in loop) {
									string edgeKey = RoomRevitIdentity.Stable(edge.Reference, Element.Document);
									if (edgeKey != null) {
										edgeKeys.Add(edgeKey);
									}
								}
							}
							if (edgeKeys.Count == 0) {
								continue;
							}
							edgeKeys.Sort(StringComparer.Ordinal);
							key = "edges:" + string.Join("|", edgeKeys);
						}
						if (faceKeys.Add(key)) {
							Faces.Add(candidate);
						}
						if (materialAllowed && materialKeys.Add(key)) {
							MaterialFaces.Add(candidate);
						}
					}
					continue;
				}
				GeometryInstance instance = item as GeometryInstance;
				if (instance != null) {
					// The outer transform is applied last, so a nested point is mapped by the
					// instance transform first and then by the enclosing one.
					Transform nested = transform == null ? instance.Transform : transform.Multiply(instance.Transform);
					if (!RigidTransform(nested)) {
						throw new RoomUnsupportedException("Scaled or sheared instance geometry is not supported.");
					}
					GeometryElement nestedGeometry = instance.GetSymbolGeometry();
					// Counts every instance entered, including those whose symbol geometry is
					// null.
					NestedInstances++;
					keepAlive.Add(instance);
					keepAlive.Add(nestedGeometry);
					if (nestedGeometry != null) {
						CollectGeometry(nestedGeometry, nested, depth + 1, materialAllowed);
					}
					continue;
				}
				var child = item as GeometryElement;
				if (child != null) {
					keepAlive.Add(child);
					CollectGeometry(child, transform, depth + 1, materialAllowed);
				}
			}
		}
	}
}
