/*
 * Chooses the category for generated parts and lists the categories that a family made from the
 * template accepts. Probe opens a family document, tries each model category with a negative id
 * inside a transaction that it rolls back, and keeps those whose assignment reads back. The result
 * starts with "Original category" (Id 0), followed by the others sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
    internal static class ReFamilyOutputCategory
    {
        /// <summary>
        /// An OutputCategory of 0 keeps the original id; any other value is converted into an
        /// ElementId.
        /// </summary>
        internal static ElementId Expected(BatchItem item, ElementId original)
        {
            return item.OutputCategory == 0
                ? original : ReFamilyApi.Id(item.OutputCategory);
        }

        internal static List<ReFamilyCategoryOption> Probe(
            Autodesk.Revit.ApplicationServices.Application app, string template)
        {
            List<ReFamilyCategoryOption> result = new List<ReFamilyCategoryOption>
            {
                new ReFamilyCategoryOption { Id = 0,
                    Name = "Original category" }
            };
            Document doc = app.NewFamilyDocument(template);
            if (doc == null) throw new InvalidOperationException(
                "Generic Model template unavailable.");
            try
            {
                List<ElementId> ids = doc.Settings.Categories.Cast<Category>()
                    .Where(delegate(Category c)
                    {
                        // Negative ids are built-in categories, and only model categories are
                        // tried.
                        return c.CategoryType == CategoryType.Model &&
                            ReFamilyApi.Number(c.Id) < 0;
                    }).Select(delegate(Category c) { return c.Id; }).ToList();
                foreach (ElementId id in ids)
                {
                    using (Transaction probe = new Transaction(doc,
                        "Probe output category"))
                    {
                        if (probe.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Category probe could not start.");
                        // A category the family rejects throws a Revit argument or
                        // invalid-operation exception, and it is simply left out of the list.
                        try
                        {
                            Category category = Category.GetCategory(doc, id);
                            doc.OwnerFamily.FamilyCategory = category;
                            // Reading the category back confirms that the assignment actually took
                            // effect.
                            if (doc.OwnerFamily.FamilyCategory.Id == id)
                                result.Add(new ReFamilyCategoryOption
                                {
                                    Id = ReFamilyApi.Number(id), Name = category.Name
                                });
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                        finally
                        {
                            // The rollback keeps any category change from persisting, and a
                            // rollback that is not confirmed throws.
                            if (probe.GetStatus() == TransactionStatus.Started &&
                                probe.RollBack() != TransactionStatus.RolledBack)
                                throw new InvalidOperationException(
                                    "Category probe rollback failed.");
                        }
                    }
                }
            }
            finally { doc.Close(false); }
            // The "Original category" entry stays first, and only the remaining entries are
            // sorted.
            return result.Take(1).Concat(result.Skip(1).OrderBy(
                delegate(ReFamilyCategoryOption x) { return x.Name; })).ToList();
        }
    }
}
