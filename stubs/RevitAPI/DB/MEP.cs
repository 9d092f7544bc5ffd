// Stand-in for Revit's MEP connectors: an MEP curve (duct, pipe) or an MEP family instance keeps its
// connectors in the model file ("Connectors": origin, direction, type, domain and the ids of the
// elements it is connected to); a connection's other end is the connector of that element at the
// same place. Connectors move with their element. MEP systems are named elements.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { End, Curve, Physical, Logical }
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }

    public class Connector
    {
        [JsonProperty("Origin")] internal XYZ origin = XYZ.Zero;
        [JsonProperty("Direction")] internal XYZ direction = XYZ.BasisZ;
        [JsonProperty("Type")] internal ConnectorType type = ConnectorType.End;
        [JsonProperty("Domain")] internal Domain domain = Domain.DomainPiping;
        [JsonProperty("ConnectedTo")] internal List<long> connectedTo = new List<long>();
        internal Element owner;

        public XYZ Origin => origin;
        public ConnectorType ConnectorType => type;
        public Domain Domain => domain;
        public Element Owner => owner;
        public bool IsConnected => AllRefs.Cast<Connector>().Any(c => c.owner != owner);
        /// <summary>The connector's frame; its Z axis points out of the element.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                Transform t = Transform.Identity;
                XYZ z = direction.Normalize(), x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX;
                t.Origin = origin; t.BasisZ = z; t.BasisX = x; t.BasisY = z.CrossProduct(x);
                return t;
            }
        }
        public ConnectorSet AllRefs => new ConnectorSet(connectedTo.Select(id => owner?.Document?.GetElement(new ElementId(id))).Where(e => e != null)
            .SelectMany(ConnectorSet.Of).Where(c => c.origin.IsAlmostEqualTo(origin, 1e-6)));

        internal void TransformBy(Transform transform) { origin = transform.OfPoint(origin); direction = transform.OfVector(direction); }
        /// <summary>A connection to an element that was not copied along is dropped.</summary>
        internal void Remap(Func<long, long> map) => connectedTo = connectedTo.Select(map).Where(id => id > 0).ToList();
    }

    public class ConnectorSet : System.Collections.IEnumerable
    {
        private readonly List<Connector> items;
        internal ConnectorSet(IEnumerable<Connector> items) { this.items = items.ToList(); }
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();

        internal static IEnumerable<Connector> Of(Element e)
        {
            List<Connector> list = (e is MEPCurve curve ? curve.connectors : (e as FamilyInstance)?.connectors) ?? new List<Connector>();
            foreach (Connector c in list) c.owner = e;
            return list;
        }
    }

    public class ConnectorManager
    {
        private readonly Element owner;
        internal ConnectorManager(Element owner) { this.owner = owner; }
        public ConnectorSet Connectors => new ConnectorSet(ConnectorSet.Of(owner));
    }

    public class MEPModel
    {
        internal MEPModel(FamilyInstance owner) { ConnectorManager = new ConnectorManager(owner); }
        public ConnectorManager ConnectorManager { get; }
    }

    public class MEPCurve : Element
    {
        [JsonProperty("Connectors")] internal List<Connector> connectors = new List<Connector>();
        public ConnectorManager ConnectorManager => new ConnectorManager(this);
        internal override void TransformBy(Transform transform) { base.TransformBy(transform); foreach (Connector c in connectors) c.TransformBy(transform); }
        internal override void MoveBy(XYZ delta) { base.MoveBy(delta); foreach (Connector c in connectors) c.TransformBy(Transform.CreateTranslation(delta)); }
        internal override void Remap(Func<long, long> map) { base.Remap(map); foreach (Connector c in connectors) c.Remap(map); }
    }

    public class MEPSystem : Element
    {
        internal override string NameScope => "mep-system";
    }
}
