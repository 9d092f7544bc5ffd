/*
 * Scans a loaded top-level link placed in the host and returns a LinkScan. The scan holds the
 * copyable candidates, a count per category and report entries for excluded elements. Collect
 * first checks the host, the link and its placement, then walks the link document's non-type
 * elements in two passes. The first pass gathers model elements and the curves that sketches own.
 * The second drops those sketch curves, asks Exclusion for a reason and counts the rest by
 * category. IsModel and Exclusion hold the filtering rules, and PhaseIndex turns a phase id into
 * its position in a document's phase list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENTANOR.CopyFromLink;

/// <summary>
/// Scans a loaded top-level link for standalone model elements and groups the
/// copyable ones by category.
/// </summary>
static class LinkCollector {
	public static LinkScan Collect(Document host, RevitLinkInstance link) {
		// The host must be an editable project with no open transaction, because IsModifiable is
		// true only while one is open.
		if (host == null || host.IsFamilyDocument || host.IsReadOnly || host.IsModifiable) throw new InvalidOperationException("Open an editable host project outside a transaction.");
		if (link == null || !DocumentIdentity.Same(link.Document, host)) throw new InvalidOperationException("Select one Revit link instance in the host project.");
		var type = host.GetElement(link.GetTypeId()) as RevitLinkType;
		if (type == null || type.IsNestedLink) throw new InvalidOperationException("Select a top-level link. Nested link containers are not copied.");
		var src = link.GetLinkDocument();
		if (src == null || !src.IsValidObject) throw new InvalidOperationException("The selected link is unloaded or unavailable.");
		var scan = new LinkScan { Host = host, Source = src, Link = link, Total = link.GetTotalTransform() };
		Frame frame = Api.Frame(scan.Total);
		// The placement must be rigid, with its Z axis within 1e-8 of straight up, so link levels
		// stay horizontal. Only Z is tested, so a reflection in plan still passes.
		if (!frame.IsRigid || !frame.Z.Near(new Vector(0, 0, 1), 1e-8)) throw new InvalidOperationException("The link must have a rigid placement with horizontal levels. Horizontal reflection is allowed.");
		var stopwatch = Stopwatch.StartNew();
		var byCategory = new Dictionary<long, CategoryChoice>();
		var models = new List<Element>();
		var dependent = new HashSet<ElementId>();
		// Sketch-owned curves are collected in a full first pass, so the second pass can skip them
		// whether a sketch comes before or after its curves in collector order.
		using (var all = new FilteredElementCollector(src).WhereElementIsNotElementType())
			foreach (var e in all) {
				if (e is Sketch sk) using (var curveFilter = new ElementClassFilter(typeof(CurveElement))) dependent.UnionWith(sk.GetDependentElements(curveFilter));
				if (IsModel(e)) models.Add(e);
			}
		foreach (var e in models) {
			// Curves that depend on a sketch are skipped without an exclusion report.
			if (dependent.Contains(e.Id)) continue;
			string reason = Exclusion(e);
			if (reason != null) { scan.Report.Add("Excluded", e, null, reason); continue; }
			scan.Candidates.Add(new Candidate { Element = e });
			long id = Api.Id(e.Category.Id);
			CategoryChoice cat;
			if (!byCategory.TryGetValue(id, out cat)) byCategory.Add(id, cat = new CategoryChoice { Id = id, Name = e.Category.Name });
			cat.Count++;
		}
		// Categories are sorted by display name, ignoring case under the current culture.
		scan.Categories.AddRange(byCategory.Values.OrderBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase));
		scan.Report.Context = "Link: " + link.Name + "; candidates: " + scan.Candidates.Count + "; category scan: " + stopwatch.ElapsedMilliseconds + " ms; selected link instance: " + link.UniqueId;
		return scan;
	}

	internal static bool IsModel(Element e) => e != null && !(e is ElementType) && !e.ViewSpecific && Api.Id(e.OwnerViewId) <= 0 && e.Category != null && e.Category.CategoryType == CategoryType.Model && !(e is RevitLinkInstance) && !(e is ImportInstance) && !(e is DatumPlane) && !(e is Sketch) && !(e is SketchPlane) && !(e is Family) && !(e is Material) && !(e is MEPSystem) && !(e is SpatialElement) && !e.GetType().Name.StartsWith("Analytical", StringComparison.Ordinal);

	internal static string Exclusion(Element e) {
		// Rules are tested in order and the first match is returned as the reason. A null result
		// means the element is a candidate.
		if (!IsModel(e)) return "Not a standalone physical model element.";
		if (e is Group || Api.Id(e.GroupId) > 0) return "Grouped element: group membership is not flattened by this command.";
		if (e is AssemblyInstance || Api.Id(e.AssemblyInstanceId) > 0) return "Assembly membership requires a dedicated assembly transfer.";
		if (e.DesignOption != null) return "Design option: only main-model elements are copied.";
		if (e.IsMonitoringLinkElement() || e.IsMonitoringLocalElement()) return "Copy/Monitor relationships cannot be transferred.";
		if (e is FamilyInstance wide && wide.SuperComponent != null) return "Nested instance: copied with its parent.";
		return null;
	}

	internal static int PhaseIndex(Document doc, ElementId id) {
		// Ids of zero or below mean no phase and give -1. A positive id that is not in doc.Phases
		// throws rather than returning an index.
		if (Api.Id(id) <= 0) return -1;
		for (int i = 0; i < doc.Phases.Size; i++) if (doc.Phases[i].Id == id) return i;
		throw new InvalidOperationException("Phase unavailable: " + Api.Id(id));
	}
}
