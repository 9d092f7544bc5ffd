/*
 * Data holders passed between the tagging steps: configuration, per-element and per-room contexts,
 * and the mutable state of one scene. String-keyed maps use ordinal comparison, so their keys
 * match case-sensitively.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags{
/// <summary>
/// Defaults to a Sampling of 10 and a Clearance of 0.5 when nothing overrides them.
/// </summary>
sealed class ElevationConfig{internal bool WallLeader;internal double Sampling=10.0,Clearance=.5;internal readonly Dictionary<string,ElementId> Types=new Dictionary<string,ElementId>(System.StringComparer.Ordinal);internal readonly Dictionary<string,string> TypeUids=new Dictionary<string,string>(System.StringComparer.Ordinal);internal readonly Dictionary<string,double> Above=new Dictionary<string,double>(System.StringComparer.Ordinal);}
sealed class ElevationTargetContext{internal Element Element;internal string Kind;internal BoundingBoxXYZ Box;internal XYZ Seed;}
sealed class ElevationRoomMover{internal RoomTag Tag;internal long RoomId;internal Rect2 Box;internal XYZ Head;}
/// <summary>
/// Rooms holds the contexts from Collect, and their solids need disposing once the scene is
/// finished.
/// </summary>
sealed class ElevationSceneState{internal Newtonsoft.Json.Linq.JObject Scene;internal readonly HashSet<long> Covered=new HashSet<long>();internal readonly List<Element> Candidates=new List<Element>();internal readonly Dictionary<long,long> Remap=new Dictionary<long,long>();internal readonly Dictionary<long,ElevationRoomContext> Rooms=new Dictionary<long,ElevationRoomContext>();internal readonly Dictionary<long,ElevationRoomMover> Movers=new Dictionary<long,ElevationRoomMover>();internal readonly List<Rect2> FixedObstacles=new List<Rect2>();}
}
