/*
 * After a copy, checks that each source element's connectors reappear on its mapped target element
 * at the transformed position and direction. Each connector must also link to the mapped
 * counterparts of the same peers. Ports gathers End, Curve and Physical connectors from MEP curves
 * or MEP family instances. Verify pairs each source port with an unused target port of the same
 * domain and type, then compares connection state and peer sets. Any mismatch throws.
 */
namespace ZENTANOR.CopyFromLink;

using Autodesk.Revit.DB;

internal static class ModelConnectivity
{
    private static List<Connector> Ports(Element element)
    {
        var manager = element is MEPCurve curve ? curve.ConnectorManager
            : element is FamilyInstance { MEPModel: { } mep } ? mep.ConnectorManager : null;
        return manager is null ? new List<Connector>()
            : manager.Connectors.Cast<Connector>().Where(c =>
                c.ConnectorType is ConnectorType.End or ConnectorType.Curve
                    or ConnectorType.Physical).ToList();
    }

    public static void Verify(IList<Element> source, Document target,
        IDictionary<ElementId, ElementId> map, Transform transform)
    {
        foreach (var element in source)
        {
            // The map must contain every source element id, because the indexer throws on a
            // missing key.
            var expected = Ports(element); var actual = Ports(target.GetElement(map[element.Id]));
            // Equal counts, together with removing each matched port, force a one-to-one pairing
            // of ports.
            if (expected.Count != actual.Count) throw new InvalidOperationException(
                "Connector count changed for " + Api.Id(element.Id));
            foreach (var port in expected)
            {
                var match = actual.FirstOrDefault(c => c.Domain == port.Domain
                    && c.ConnectorType == port.ConnectorType
                    && Api.Vector(c.Origin).Near(Api.Vector(transform.OfPoint(port.Origin)), 1e-6)
                    && Api.Vector(c.CoordinateSystem.BasisZ).Near(
                        Api.Vector(transform.OfVector(port.CoordinateSystem.BasisZ)), 1e-8));
                if (match is null) throw new InvalidOperationException(
                    "Connector placement or direction changed for " + Api.Id(element.Id));
                // Removing the match stops a second source port at the same place from pairing
                // with the same target connector.
                actual.Remove(match);
                var expectedPeers = new HashSet<ElementId>();
                // Peers exclude the element itself and Reference connectors. A peer with no mapped
                // copy throws and asks the user to include its category.
                foreach (var other in port.AllRefs.Cast<Connector>().Where(
                    c => c.Owner.Id != element.Id && c.ConnectorType != ConnectorType.Reference))
                {
                    if (!map.TryGetValue(other.Owner.Id, out var mapped))
                        throw new InvalidOperationException(
                            "Connected element " + Api.Id(other.Owner.Id)
                            + " is outside the selected categories. Include its category to preserve the connection.");
                    expectedPeers.Add(mapped);
                }
                // Target peers are already ids in the target document, so they compare directly
                // with the mapped source peers.
                var actualPeers = new HashSet<ElementId>(match.AllRefs.Cast<Connector>()
                    .Where(c => c.Owner.Id != match.Owner.Id && c.ConnectorType != ConnectorType.Reference)
                    .Select(c => c.Owner.Id));
                // IsConnected is also compared, so a source port with no peers still needs an
                // unconnected target port.
                if (port.IsConnected != match.IsConnected
                    || !expectedPeers.SetEquals(actualPeers))
                    throw new InvalidOperationException(
                        "Connected network changed for " + Api.Id(element.Id));
            }
        }
    }
}
