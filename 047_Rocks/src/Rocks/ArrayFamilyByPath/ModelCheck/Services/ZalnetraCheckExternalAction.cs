/*
 * Declares the four external actions that model-check code can name.
 */
using Autodesk.Revit.UI;

using Rocks.ArrayFamilyByPath.ModelCheck.Application;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;
using Rocks.ArrayFamilyByPath.ModelCheck.Localization;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services {
    /// <summary>
    /// None comes first, so a default or unset value of this type means no action.
    /// </summary>
    internal enum ZalnetraCheckExternalAction { None, Select, Show, Reevaluate }
}
