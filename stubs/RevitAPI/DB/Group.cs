// Stand-in for Revit's Group (and AssemblyInstance): a placed group names its members (family instances, other groups).
// Deleting the group deletes its members; its extent is the union of its members' extents. Its type
// (GroupType) keeps the members it defines, placed at the type's origin ("Definition"), which
// Document.Create.PlaceGroup copies.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>An assembly names its members, as a group does.</summary>
    public class AssemblyInstance : Element
    {
        [JsonProperty("MemberIds")] internal List<long> memberIds = new List<long>();
    }

    public class Group : Element
    {
        [JsonProperty("MemberIds")] internal List<long> memberIds = new List<long>();

        public GroupType GroupType => document?.GetElement(new ElementId(typeId)) as GroupType;
        public IList<ElementId> GetMemberIds() => memberIds.Where(i => document != null && document.Contains(i)).Select(i => new ElementId(i)).ToList();
        internal override bool DependsOn(long other) => base.DependsOn(other) || GroupId.Value == other;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            List<BoundingBoxXYZ> boxes = GetMemberIds().Select(i => document.GetElement(i).get_BoundingBox(view)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return base.get_BoundingBox(view);
            return AnnotationGeometry.Box(boxes.SelectMany(b => new[] { b.Min, b.Max }));
        }
    }

    public class GroupType : ElementType
    {
        [JsonProperty("Definition")] internal List<Element> definition = new List<Element>();
        /// <summary>The placed groups of this type.</summary>
        public GroupSet Groups => new GroupSet(document?.elements.OfType<Group>().Where(g => g.typeId == id) ?? Enumerable.Empty<Group>());
    }

    public class GroupSet : IEnumerable
    {
        private readonly List<Group> items;
        internal GroupSet(IEnumerable<Group> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
