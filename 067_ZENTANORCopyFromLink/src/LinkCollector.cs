/*
 * Scans one loaded top-level link and sorts its non-type elements into copy candidates and
 * reported exclusions, grouped by category. The host must be an editable project that is not
 * inside a transaction. Collect validates the host, the link and the link type, then requires a
 * rigid link transform whose Z axis stays vertical. It gathers sketch-owned curves, keeps elements
 * that pass IsModel, and applies Exclusion to them. Each excluded element goes to the Report with
 * its reason, and each candidate adds to its category's count. PhaseIndex turns a phase id into
 * its position in the document's phase list.
 */
namespace ZENTANOR.CopyFromLink;

using Autodesk.Revit.DB;
using ZENTANOR.ModuleContract;

internal static class LinkCollector
{
    /// <summary>
    /// Scans one selected link and copies no Revit data. The returned scan contains
    /// explicit exclusions for every element that cannot be transferred safely.
    /// </summary>
    public static LinkScan Collect(Document host, RevitLinkInstance link)
    {
        // IsModifiable is true while a transaction is open, so this check demands that no
        // transaction is running.
        if (host is null || host.IsFamilyDocument || host.IsReadOnly || host.IsModifiable)
            throw new InvalidOperationException(
                "Open an editable host project outside a transaction.");
        // The link instance must belong to the host itself, so an instance inside another linked
        // document is refused.
        if (link is null || !DocumentIdentity.Same(link.Document, host))
            throw new InvalidOperationException(
                "Select one Revit link instance in the host project.");
        // The link type is fetched from the host, and nested link types are rejected.
        if (host.GetElement(link.GetTypeId()) is not RevitLinkType type || type.IsNestedLink)
            throw new InvalidOperationException(
                "Select a top-level link. Nested link containers are not copied.");

        var source = link.GetLinkDocument();
        if (source is null || !source.IsValidObject)
            throw new InvalidOperationException(
                "The selected link is unloaded or unavailable.");

        var result = new LinkScan
        {
            Host = host,
            Source = source,
            Link = link,
            Total = link.GetTotalTransform()
        };

        var frame = Api.Frame(result.Total);
        // A link rotated about the vertical axis passes. One whose Z axis tilts by more than the
        // 1e-8 tolerance fails.
        if (!frame.IsRigid || !frame.Z.Near(new Vector(0, 0, 1), 1e-8))
            throw new InvalidOperationException(
                "The link must have a rigid placement with horizontal levels. Horizontal reflection is allowed.");
        // The elapsed time is written into Report.Context at the end of the scan.
        var scan = System.Diagnostics.Stopwatch.StartNew();

        var categories = new Dictionary<long, CategoryChoice>();
        var modelElements = new List<Element>();
        // Building a sketch may own its model curves. Selecting those internal
        // curves as source candidates would create independent duplicates.
        var sketchOwnedElements = new HashSet<ElementId>();
        // The first pass only gathers data. A sketch can come after its own curves in collector
        // order, so all sketch-owned ids must be known before any element is judged.
        using var all = new FilteredElementCollector(source).WhereElementIsNotElementType();
        foreach (var element in all)
        {
            if (element is Autodesk.Revit.DB.Sketch sketch)
            {
                using var filter = new ElementClassFilter(typeof(CurveElement));
                // The class filter limits the sketch's dependents to CurveElement ids.
                sketchOwnedElements.UnionWith(sketch.GetDependentElements(filter));
            }
            if (IsModel(element)) modelElements.Add(element);
        }
        foreach (var element in modelElements)
        {
            // Sketch-owned curves are skipped silently and do not appear in the report.
            if (sketchOwnedElements.Contains(element.Id)) continue;
            var reason = Exclusion(element);
            if (reason is not null)
            {
                result.Report.Add("Excluded", element, null, reason);
                continue;
            }
            result.Candidates.Add(new Candidate { Element = element });
            // Categories are keyed by their numeric id, and the first candidate of each category
            // supplies its display name.
            var categoryId = Api.Id(element.Category.Id);
            if (!categories.TryGetValue(categoryId, out var category))
                categories.Add(categoryId, category = new CategoryChoice
                {
                    Id = categoryId,
                    Name = element.Category.Name
                });
            category.Count++;
        }

        // Categories are sorted by name using current-culture ordering that ignores case.
        result.Categories.AddRange(categories.Values
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));
        result.Report.Context = "Link: " + link.Name + "; candidates: "
            + result.Candidates.Count + "; category scan: "
            + scan.ElapsedMilliseconds + " ms; selected link instance: " + link.UniqueId;
        return result;
    }

    /// <summary>
    /// Rejects types, view-specific and view-owned elements, non-model categories, containers such
    /// as links, imports, datums, sketches, families, materials, MEP systems and spatial elements.
    /// Analytical elements are rejected by their runtime type-name prefix.
    /// </summary>
    internal static bool IsModel(Element? e) =>
        e is not null && e is not ElementType && !e.ViewSpecific
            && Api.Id(e.OwnerViewId) <= 0
            && e.Category is { CategoryType: CategoryType.Model }
            // Nested API containers are not physical source elements to copy.
            && e is not RevitLinkInstance
            && e is not ImportInstance
            && e is not DatumPlane and not Autodesk.Revit.DB.Sketch and not SketchPlane
            && e is not Family and not Material and not MEPSystem
            && e is not SpatialElement && !e.GetType().Name.StartsWith(
                "Analytical", StringComparison.Ordinal);

    /// <summary>
    /// The checks run in order and the first match supplies the reason, so a grouped element inside
    /// a design option is reported as grouped. Null means the element can be a candidate. IsModel
    /// is checked again so that callers outside Collect also get a reason.
    /// </summary>
    internal static string? Exclusion(Element e)
    {
        if (!IsModel(e)) return "Not a standalone physical model element.";
        if (e is Group || Api.Id(e.GroupId) > 0)
            return "Grouped element: group membership is not flattened by this command.";
        if (e is AssemblyInstance || Api.Id(e.AssemblyInstanceId) > 0)
            return "Assembly membership requires a dedicated assembly transfer.";
        if (e.DesignOption is not null)
            return "Design option: only main-model elements are copied.";
        if (e.IsMonitoringLinkElement() || e.IsMonitoringLocalElement())
            return "Copy/Monitor relationships cannot be transferred.";
        if (e is FamilyInstance { SuperComponent: not null })
            return "Nested instance: copied with its parent.";
        return null;
    }

    internal static int PhaseIndex(Document doc, ElementId id)
    {
        // A non-positive id returns -1, meaning no phase. A positive id that is not in the list
        // throws. For example, the third phase returns 2.
        if (Api.Id(id) <= 0) return -1;
        for (var i = 0; i < doc.Phases.Size; i++)
            if (doc.Phases[i].Id == id) return i;
        throw new InvalidOperationException("Phase unavailable: " + Api.Id(id));
    }
}
