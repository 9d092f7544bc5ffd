/*
 * Checks that each copied MEP element has the same physical connectors as its source after the
 * link transform, and that its connections survive. Each connected source owner must be replaced
 * by its copy. Verify finds each copy through the id map and pairs source and copied connectors by
 * domain, type, transformed origin and direction. It then compares the sets of connected owners,
 * and any difference throws with the source element id. Elements with no connector manager yield
 * empty connector lists and pass the count check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.CopyFromLink;

/// <summary>
/// Checks that copied MEP elements keep their physical connectors, placement,
/// direction and connections, with remote owners mapped to their copies.
/// </summary>
static class ModelConnectivity {
	private static List<Connector> Ports(Element element) {
		var mep = element as MEPCurve; var family = element as FamilyInstance;
		var manager = mep != null ? mep.ConnectorManager : family != null && family.MEPModel != null ? family.MEPModel.ConnectorManager : null;
		// Only End, Curve and Physical connectors are compared, so logical connectors are left out
		// on both sides.
		if (manager != null) return manager.Connectors.Cast<Connector>().Where(c => c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve || c.ConnectorType == ConnectorType.Physical).ToList();
		return new List<Connector>();
	}

	public static void Verify(IList<Element> source, Document target, IDictionary<ElementId, ElementId> map, Transform transform) {
		foreach (var element in source) {
			var before = Ports(element); var after = Ports(target.GetElement(map[element.Id]));
			if (before.Count != after.Count) throw new InvalidOperationException("Connector count changed for " + Api.Id(element.Id));
			foreach (var port in before) {
				var match = after.FirstOrDefault(c => c.Domain == port.Domain && c.ConnectorType == port.ConnectorType && Api.Vector(c.Origin).Near(Api.Vector(transform.OfPoint(port.Origin)), 1e-6) && Api.Vector(c.CoordinateSystem.BasisZ).Near(Api.Vector(transform.OfVector(port.CoordinateSystem.BasisZ)), 1e-8));
				if (match == null) throw new InvalidOperationException("Connector placement or direction changed for " + Api.Id(element.Id));
				// Removing the matched connector stops two source connectors at the same place and
				// direction from both pairing with one copied connector.
				after.Remove(match);
				var expected = new HashSet<ElementId>();
				foreach (var remote in port.AllRefs.Cast<Connector>().Where(c => c.Owner.Id != element.Id && c.ConnectorType != ConnectorType.Logical)) {
					ElementId copied;
					// Each connected owner must have a copy in the map, so a connection to an
					// element outside the copied set fails here.
					if (!map.TryGetValue(remote.Owner.Id, out copied)) throw new InvalidOperationException("Connected element " + Api.Id(remote.Owner.Id) + " is outside the selected categories. Include its category to preserve the connection.");
					expected.Add(copied);
				}
				var actual = new HashSet<ElementId>(match.AllRefs.Cast<Connector>().Where(c => c.Owner.Id != match.Owner.Id && c.ConnectorType != ConnectorType.Logical).Select(c => c.Owner.Id));
				// The connected flag and the owner sets must both agree. For example, source
				// owners {A, B} mapping to {A', B'} must equal the copy's connected owners
				// exactly.
				if (port.IsConnected != match.IsConnected || !expected.SetEquals(actual)) throw new InvalidOperationException("Connected network changed for " + Api.Id(element.Id));
			}
		}
	}
}
