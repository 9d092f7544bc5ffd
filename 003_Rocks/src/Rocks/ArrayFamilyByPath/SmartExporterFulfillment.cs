/*
 * Declares a severity scale, a dispatcher that posts an action along with an error callback, and a
 * Flags format set whose values combine, e.g. Pdf | Dwg is 3.
 */
using System;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZENTANOR.Contracts.ExportHandoff;

namespace Rocks.ArrayFamilyByPath
{
    internal enum ExportIssueSeverity
    {
        Information, Warning, Error
    }

    internal interface ISmartExporterRevitDispatcher
    {
        void Post(Action action, Action<Exception> onError);
    }

    [Flags]
    internal enum MixedFormat
    {
        None = 0,
        Pdf = 1,
        Dwg = 2,
        Png = 4,
        Xlsx = 8,
        Tsv = 16
    }
}
