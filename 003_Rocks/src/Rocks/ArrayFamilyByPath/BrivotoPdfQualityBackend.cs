/*
 * Declares the three quality backend options, NativeRevit, LegacyRevitPrint and BluebeamReference;
 * NativeRevit is first, so it is the enum's default value.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using ZENTANOR.Contracts.ExportHandoff;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Forms = System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal enum BrivotoPdfQualityBackend
    {
        NativeRevit,
        LegacyRevitPrint,
        BluebeamReference
    }
}
