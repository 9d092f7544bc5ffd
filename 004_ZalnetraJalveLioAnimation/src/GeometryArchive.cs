/*
 * Records an element's fine-detail geometry as triangles in a frame of its own, and rebuilds a
 * DirectShape from such a record. Capture gathers triangles through Add and AddMesh, picks a frame
 * from the instance transform, the location curve or the first triangle, projects every corner
 * onto that frame, and hashes the rounded coordinates and material ids into a shape key. Replay
 * maps each stored corner back through the pose and adds the state's translation. Both directions
 * share one layout: nine doubles per triangle, three per corner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.Animation
{
    /// <summary>
    /// Stores element geometry as triangles relative to the element's own axes,
    /// and rebuilds such recorded geometry as a shape.
    /// </summary>
    static class GeometryArchive
    {
        /// <summary>
        /// Fills Pose, ShapeKey and Geometry on the state; if the element has no geometry or no
        /// non-degenerate triangles it returns early and leaves all three unchanged.
        /// </summary>
        internal static void Capture(Element element, ElementState state)
        {
            Options options = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            };
            GeometryElement geometry = element.get_Geometry(options);
            if (null == geometry)
            {
                return;
            }
            List<Triangle> triangles = new List<Triangle>();
            Add(geometry, element.Document, triangles);
            if (0 == triangles.Count)
            {
                return;
            }

            XYZ origin;
            XYZ axisX;
            XYZ axisY;
            Instance instance = element as Instance;
            LocationCurve location = element.Location as LocationCurve;
            // The frame is chosen in this order: instance transform, then a bound location curve,
            // then the first triangle.
            if (null != instance)
            {
                Transform transform = instance.GetTransform();
                origin = transform.Origin;
                axisX = transform.BasisX.Normalize();
                axisY = transform.BasisY.Normalize();
            }
            else if (null != location && location.Curve.IsBound)
            {
                Curve curve = location.Curve;
                origin = curve.GetEndPoint(0);
                axisX = curve.ComputeDerivatives(0.0, true).BasisX.Normalize();
                // A nearly vertical tangent would make the cross product with BasisZ almost zero,
                // so BasisY is used instead; for a vertical line axisX = (0,0,1), up = BasisY and
                // axisY = Y × Z = (1,0,0).
                XYZ up = Math.Abs(axisX.DotProduct(XYZ.BasisZ)) < 0.99 ? XYZ.BasisZ : XYZ.BasisY;
                axisY = up.CrossProduct(axisX).Normalize();
            }
            else
            {
                // Fallback frame: corner A is the origin, AB is X, and Y is the triangle normal
                // crossed with X, which lies in the triangle's plane and is perpendicular to AB.
                Triangle first = triangles[0];
                origin = first.A;
                axisX = (first.B - first.A).Normalize();
                axisY = (first.B - first.A).CrossProduct(first.C - first.A).Normalize().CrossProduct(axisX);
            }
            // Z is taken from X × Y and Y is then rebuilt from Z × X, so the three axes are unit
            // length, mutually perpendicular and right-handed even if the source basis was scaled
            // or skewed.
            XYZ axisZ = axisX.CrossProduct(axisY).Normalize();
            axisY = axisZ.CrossProduct(axisX).Normalize();
            state.Pose = ModelPose.FromAxes(V(origin), V(axisX), V(axisY), V(axisZ));

            RecordedGeometry recorded = new RecordedGeometry
            {
                Vertices = new Double[checked(triangles.Count * 9)],
                Materials = new String[triangles.Count]
            };
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            using (SHA256 hash = SHA256.Create())
            {
                for (Int32 index = 0; index < triangles.Count; index++)
                {
                    Triangle triangle = triangles[index];
                    XYZ[] corners = new XYZ[] { triangle.A, triangle.B, triangle.C };
                    for (Int32 corner = 0; corner < 3; corner++)
                    {
                        // Each local coordinate is the projection onto one axis; a corner at
                        // origin + (2,3,0) with axisX = (1,0,0) gets X = 2.
                        XYZ local = corners[corner] - origin;
                        // Triangle 2, corner 1 starts at 2*9 + 1*3 = 21.
                        Int32 offset = index * 9 + corner * 3;
                        recorded.Vertices[offset] = Rounded(local.DotProduct(axisX));
                        recorded.Vertices[offset + 1] = Rounded(local.DotProduct(axisY));
                        recorded.Vertices[offset + 2] = Rounded(local.DotProduct(axisZ));
                        // The hash covers frame-relative rounded values, so an element moved or
                        // rotated together with its frame keeps the same key.
                        writer.Write(recorded.Vertices[offset]);
                        writer.Write(recorded.Vertices[offset + 1]);
                        writer.Write(recorded.Vertices[offset + 2]);
                    }
                    recorded.Materials[index] = triangle.Material;
                    // A null material is hashed as an empty string but stored as null.
                    writer.Write(triangle.Material ?? "");
                }
                writer.Flush();
                // The writer leaves the stream at its end; hashing from there would read nothing.
                stream.Position = 0L;
                state.ShapeKey = Convert.ToBase64String(hash.ComputeHash(stream));
            }
            state.Geometry = recorded;
        }

        /// <summary>
        /// Nested geometry instances are expanded recursively; geometry objects other than
        /// instances, solids and meshes are ignored.
        /// </summary>
        private static void Add(GeometryElement geometry, Document document, List<Triangle> triangles)
        {
            foreach (GeometryObject item in geometry)
            {
                GeometryInstance instance = item as GeometryInstance;
                if (null != instance)
                {
                    Add(instance.GetInstanceGeometry(), document, triangles);
                    continue;
                }
                Solid solid = item as Solid;
                if (null != solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        AddMesh(face.Triangulate(), MaterialIdentity(document, face.MaterialElementId), triangles);
                    }
                    continue;
                }
                Mesh mesh = item as Mesh;
                if (null != mesh)
                {
                    AddMesh(mesh, MaterialIdentity(document, mesh.MaterialElementId), triangles);
                }
            }
        }

        /// <summary>
        /// Returns the material's UniqueId, which Replay uses for lookup, or null when the id does
        /// not resolve to a Material.
        /// </summary>
        private static String MaterialIdentity(Document document, ElementId id)
        {
            Material material = document.GetElement(id) as Material;
            if (null != material)
            {
                return material.UniqueId;
            }
            return null;
        }

        private static void AddMesh(Mesh mesh, String material, List<Triangle> triangles)
        {
            for (Int32 index = 0; index < mesh.NumTriangles; index++)
            {
                MeshTriangle triangle = mesh.get_Triangle(index);
                XYZ a = triangle.get_Vertex(0);
                XYZ b = triangle.get_Vertex(1);
                XYZ c = triangle.get_Vertex(2);
                // Degenerate triangles carry no surface and are skipped.
                if ((b - a).CrossProduct(c - a).GetLength() > 1e-10)
                {
                    triangles.Add(new Triangle { A = a, B = b, C = c, Material = material });
                }
            }
        }

        /// <summary>
        /// The triangle count comes from Materials.Length. Faces Revit rejects are dropped and
        /// missing materials become InvalidElementId. The new DirectShape is placed in the Generic
        /// Model category.
        /// </summary>
        internal static DirectShape Replay(Document document, ElementState state, RecordedGeometry shape)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder
            {
                Target = TessellatedShapeBuilderTarget.AnyGeometry,
                Fallback = TessellatedShapeBuilderFallback.Mesh
            };
            // The face set is not declared closed, since the triangles come from arbitrary faces.
            builder.OpenConnectedFaceSet(false);
            for (Int32 index = 0; index < shape.Materials.Length; index++)
            {
                List<XYZ> corners = new List<XYZ>(3);
                for (Int32 corner = 0; corner < 3; corner++)
                {
                    Int32 offset = index * 9 + corner * 3;
                    Vec3 point = state.Pose.WorldPoint(shape.Vertices[offset], shape.Vertices[offset + 1], shape.Vertices[offset + 2]);
                    corners.Add(new XYZ(point.X + state.X, point.Y + state.Y, point.Z + state.Z));
                }
                String materialId = shape.Materials[index];
                Material material = null == materialId ? null : document.GetElement(materialId) as Material;
                TessellatedFace face = new TessellatedFace(corners, null == material ? ElementId.InvalidElementId : material.Id);
                if (face.IsValidObject)
                {
                    builder.AddFace(face);
                }
            }
            builder.CloseConnectedFaceSet();
            builder.Build();
            // With the Mesh fallback, the build can return a mesh when no solid can be made.
            DirectShape result = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
            result.SetShape(builder.GetBuildResult().GetGeometricalObjects());
            return result;
        }

        private static Vec3 V(XYZ point)
        {
            return new Vec3 { X = point.X, Y = point.Y, Z = point.Z };
        }

        /// <summary>
        /// Rounds to six decimals. A value such as -0.0000001 rounds to -0.0, which compares equal
        /// to 0.0 but is written with different bytes; returning the literal 0.0 avoids that.
        /// </summary>
        private static Double Rounded(Double value)
        {
            // Normalizes negative zero so equal shapes hash alike.
            Double rounded = Math.Round(value, 6);
            if (rounded != 0.0)
            {
                return rounded;
            }
            return 0.0;
        }

        /// <summary>
        /// World-space corners plus the material UniqueId, kept only during Capture.
        /// </summary>
        sealed class Triangle
        {
            internal XYZ A;
            internal XYZ B;
            internal XYZ C;
            internal String Material;
        }
    }
}
