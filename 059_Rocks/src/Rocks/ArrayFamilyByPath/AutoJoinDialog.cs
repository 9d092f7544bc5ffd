/*
 * Holds the settings for an automatic join run: an operation, a scope, two lists of category
 * selections, two lists of generic model family names and two flags. A new options object starts
 * as Join over the entire model, with floors as the only primary category, walls as the only
 * secondary one, and both flags on. Each category selection pairs a built-in category with a
 * structural filter, and two selections match only when both parts are equal.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Rocks.ArrayFamilyByPath
{
    internal class AutoJoinOptions
    {
        /// <summary>
        /// The lists are created here and have private setters, so callers change their contents
        /// instead of replacing them, and they are not null after construction.
        /// </summary>
        public AutoJoinOptions()
        {
            PrimaryCategories = new List<AutoJoinCategorySelection>();
            SecondaryCategories = new List<AutoJoinCategorySelection>();
            PrimaryGenericModelFamilyNames = new List<string>();
            SecondaryGenericModelFamilyNames = new List<string>();
            Operation = AutoJoinOperation.Join;
            Scope = AutoJoinScope.EntireModel;
            CleanNonIntersectingJoinedPairs = true;
            ExcludeDesignOptions = true;
            PrimaryCategories.Add(new AutoJoinCategorySelection(BuiltInCategory.OST_Floors));
            SecondaryCategories.Add(new AutoJoinCategorySelection(BuiltInCategory.OST_Walls));
        }

        public AutoJoinOperation Operation { get; set; }

        public AutoJoinScope Scope { get; set; }

        public List<AutoJoinCategorySelection> PrimaryCategories { get; private set; }

        public List<AutoJoinCategorySelection> SecondaryCategories { get; private set; }

        public List<string> PrimaryGenericModelFamilyNames { get; private set; }

        public List<string> SecondaryGenericModelFamilyNames { get; private set; }

        public bool CleanNonIntersectingJoinedPairs { get; set; }

        public bool ExcludeDesignOptions { get; set; }
    }

    internal class AutoJoinCategorySelection
    {
        /// <summary>
        /// Sets the filter to Any, so new AutoJoinCategorySelection(OST_Floors) matches one built
        /// with (OST_Floors, Any) under HasSameFilter.
        /// </summary>
        public AutoJoinCategorySelection(BuiltInCategory builtInCategory)
            : this(builtInCategory, AutoJoinStructuralFilter.Any)
        {
        }

        public AutoJoinCategorySelection(
            BuiltInCategory builtInCategory,
            AutoJoinStructuralFilter structuralFilter)
        {
            BuiltInCategory = builtInCategory;
            StructuralFilter = structuralFilter;
        }

        public BuiltInCategory BuiltInCategory { get; private set; }

        public AutoJoinStructuralFilter StructuralFilter { get; private set; }

        /// <summary>
        /// Returns false for null instead of throwing. Otherwise it matches only when both the
        /// category and the filter are equal, so Walls with Any against Walls with any other filter
        /// gives false.
        /// </summary>
        public bool HasSameFilter(AutoJoinCategorySelection selection)
        {
            return selection != null
                && BuiltInCategory == selection.BuiltInCategory
                && StructuralFilter == selection.StructuralFilter;
        }
    }
}
