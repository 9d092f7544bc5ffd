/*
 * Plain records for a bounded inspection of an element and its parts, holding elements,
 * parent-child relations and geometry entries, each with its own issue list. PartsInspectionPolicy
 * adds pure checks for the resource limits and for confirming a subcomponent.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    public sealed class PartsInspectionRecord
    {
        public long SelectedId, OriginalId;
        public string OriginalUniqueId;
        /// <summary>
        /// Starts true.
        /// </summary>
        public bool Complete = true;
        public List<PartElementRecord> Elements = new List<PartElementRecord>();
        public List<PartRelationRecord> Relations = new List<PartRelationRecord>();
        public List<PartGeometryRecord> Geometry = new List<PartGeometryRecord>();
        public List<string> Issues = new List<string>();
    }

    public sealed class PartElementRecord
    {
        public long Id;
        public string UniqueId, Class, Name, Category;
        public long TypeId;
        public long? FamilyId, SuperComponentId;
        public bool? InPlace, Shared;
        public bool IsImport;
        public bool? Linked;
        public bool ParametersComplete;
        public int PopulatedParameters;
    }

    public sealed class PartRelationRecord
    {
        public long Parent, Child;
        public string Evidence;
        /// <summary>
        /// Set from PartsInspectionPolicy.IsConfirmedChild when that rule is applied.
        /// </summary>
        public bool ConfirmedSubcomponent;
    }

    public sealed class PartGeometryRecord
    {
        public string Path, ParentPath;
        public long GeometryOwnerId;
        public string Kind;
        public long? SymbolId, GraphicsStyleId;
        public string GraphicsCategory;
        /// <summary>
        /// LocalToWorld holds the transform as a flat array, and WorldBounds holds bounds as a flat
        /// array.
        /// </summary>
        public double[] LocalToWorld;
        public double? LocalVolumeFt3, WorldVolumeFt3, SurfaceAreaFt2;
        public double[] WorldBounds;
        public int Faces, Edges, FacesWithMultipleLoops, Triangles;
        public List<long> GeneratingOrRelatedIds = new List<long>();
        public List<string> Issues = new List<string>();
    }

    internal static class PartsInspectionPolicy
    {
        /// <summary>
        /// Elements and geometry entries must stay strictly below their limits, while depth and
        /// seconds may equal theirs. So 256 elements fail, but a depth of 16 and exactly 30 seconds
        /// pass.
        /// </summary>
        public const int MaxElements = 256;
        public const int MaxGeometry = 10000;
        public const int MaxDepth = 16;
        public const double MaxSeconds = 30;

        /// <summary>
        /// Both ids must be positive and different, the child's super component must equal the
        /// parent, and the child must come from the subcomponent list. For example, a
        /// super-component match alone gives false.
        /// </summary>
        public static bool IsConfirmedChild(long parent, long child,
            long? superComponent, bool fromSubcomponentList)
        {
            return parent > 0 && child > 0 && parent != child &&
                superComponent.HasValue && superComponent.Value == parent &&
                fromSubcomponentList;
        }

        public static bool WithinBudget(
            int elements, int geometry, int depth, double seconds)
        {
            return elements >= 0 && elements < MaxElements &&
                geometry >= 0 && geometry < MaxGeometry &&
                depth >= 0 && depth <= MaxDepth && seconds >= 0 && seconds <= MaxSeconds;
        }
    }
}
