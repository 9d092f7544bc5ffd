/*
 * Holds two plain result records used in room dimensioning. Each constructor stores the caller's
 * lists and array by reference. The fields are read-only, but their contents stay mutable and are
 * shared with whoever built them.
 */
namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

internal sealed class RoomMaterialResult{internal readonly List<Interval> Gaps;internal readonly List<KeyValuePair<double,Reference>> EdgeReferences;internal readonly List<string> Evidence;internal RoomMaterialResult(List<Interval> gaps,List<KeyValuePair<double,Reference>> edgeReferences,List<string> evidence){Gaps=gaps;EdgeReferences=edgeReferences;Evidence=evidence;}}
internal sealed class RoomSidePlan{internal readonly PhysicalRoomEdge Edge;internal readonly List<Interval> Gaps;internal readonly double[] Positions;internal readonly List<List<ReferenceChoice>> Choices;internal readonly List<string> Evidence;internal RoomSidePlan(PhysicalRoomEdge edge,List<Interval> gaps,double[] positions,List<List<ReferenceChoice>> choices,List<string> evidence){Edge=edge;Gaps=gaps;Positions=positions;Choices=choices;Evidence=evidence;}}
