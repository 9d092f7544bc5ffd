using System;
using Autodesk.Revit.DB;

namespace Zalnetra.PlaneAlignmentCheck
{
    // ReadGeometry, the half of GeometryAnalyzer that 081 calls, from 068's 2021-PlaneAlignmentCheck_0_01_2.cs.
    internal static partial class GeometryAnalyzer
    {
        private static void ReadGeometry(GeometryElement geometry, Transform transform, ElementGeometryResult result)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null)
                {
                    // Empty solids are skipped without being recorded as unsupported.
                    if (solid.Faces.Size == 0) continue;
                    double solidVolume;
                    try { solidVolume = solid.Volume; }
                    catch (Exception exception)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A solid volume could not be read: " + exception.Message);
                        continue;
                    }
                    // Solids with faces but no volume are skipped, so open shells or surface-only
                    // solids never count as an exterior face.
                    if (solidVolume <= 1e-8)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A non-volumetric solid with faces was not used as exterior proof.");
                        continue;
                    }
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace planar = face as PlanarFace;
                        if (planar == null)
                        {
                            result.RecordUnsupported(UnsupportedGeometryKind.NonPlanarFace, "A solid contains a non-planar face.");
                            continue;
                        }
                        // Faces of negligible area are dropped silently and do not mark the
                        // element as unsupported.
                        if (planar.Area <= 1e-8) continue;
                        try
                        {
                            PlanarFaceCandidate candidate = new PlanarFaceCandidate
                            {
                                Origin = ReferenceGeometry.ToMath(transform.OfPoint(planar.Origin)),
                                Normal = ReferenceGeometry.ToMath(transform.OfVector(planar.FaceNormal).Normalize()),
                                AreaSquareFeet = planar.Area
                            };
                            CaptureBoundary(planar, transform, candidate);
                            // A face is only kept when it has at least one boundary point; the
                            // evaluator later reads the first point to anchor the face plane.
                            if (candidate.BoundaryExtrema.Count > 0)
                                result.PlanarFaces.Add(candidate);
                            else
                                result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A planar face has no readable trimmed boundary.");
                        }
                        catch (Exception exception)
                        {
                            result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A planar face could not be transformed or read: " + exception.Message);
                        }
                    }
                    continue;
                }

                Mesh mesh = geometryObject as Mesh;
                if (mesh != null)
                {
                    result.RecordUnsupported(UnsupportedGeometryKind.Mesh, "A mesh geometry object is present beside the planar candidates.");
                    continue;
                }

                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance != null)
                {
                    GeometryElement symbolGeometry;
                    try { symbolGeometry = instance.GetSymbolGeometry(); }
                    catch (Exception exception)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "Nested instance geometry could not be read: " + exception.Message);
                        continue;
                    }
                    if (symbolGeometry == null)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "Nested instance geometry was unavailable.");
                        continue;
                    }
                    // Nested transforms compose outer-first: the accumulated transform multiplied
                    // by the instance transform carries symbol coordinates into the host frame.
                    try { ReadGeometry(symbolGeometry, transform.Multiply(instance.Transform), result); }
                    catch (Exception exception)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "Nested instance geometry could not be traversed: " + exception.Message);
                    }
                }
            }
        }
    }
}
