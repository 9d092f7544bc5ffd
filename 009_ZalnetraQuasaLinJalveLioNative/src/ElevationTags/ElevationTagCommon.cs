/*
 * Holds data shared by the elevation tagging code. ElevationConfig carries the wall-leader flag,
 * Sampling (default 10), Clearance (default 0.5) and per-key type ids, type uids and Above values.
 * The other classes pair a room tag with its room id, 2D box and head point, or carry a view's
 * scene JSON, covered ids, id remap, room contexts, movers and fixed obstacles.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
internal sealed class ElevationConfig{
    internal bool WallLeader;internal double Sampling=10,Clearance=.5;
    /// <summary>
    /// Ordinal comparers make keys case-sensitive, so keys differing only in case are separate
    /// entries.
    /// </summary>
    internal readonly Dictionary<string,ElementId> Types=new Dictionary<string,ElementId>(StringComparer.Ordinal);
    internal readonly Dictionary<string,string> TypeUids=new Dictionary<string,string>(StringComparer.Ordinal);
    internal readonly Dictionary<string,double> Above=new Dictionary<string,double>(StringComparer.Ordinal);
}
internal sealed class ElevationTargetContext{internal Element Element;internal string Kind;internal BoundingBoxXYZ Box;internal XYZ Seed;}
internal sealed class ElevationRoomMover{internal RoomTag Tag;internal long RoomId;internal Rect2 Box;internal XYZ Head;}
/// <summary>
/// Every collection is readonly and starts empty, so callers fill these in place and cannot replace
/// them.
/// </summary>
internal sealed class ElevationSceneState{
        internal JObject Scene;internal readonly HashSet<long> Covered=new HashSet<long>();
        internal readonly List<Element> Candidates=new List<Element>();
        internal readonly Dictionary<long,long> Remap=new Dictionary<long,long>();
        internal readonly Dictionary<long,ElevationRoomContext> Rooms=new Dictionary<long,ElevationRoomContext>();
        internal readonly Dictionary<long,ElevationRoomMover> Movers=new Dictionary<long,ElevationRoomMover>();
        internal readonly List<Rect2> FixedObstacles=new List<Rect2>();
}
}
