using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// Runs a frozen external package command: its assembly is loaded only from the catalog's
    /// content-addressed path and only when identity, length and SHA-256 match the signed record.
    /// </summary>
    internal static class ZentanorExternalCommandDispatcher
    {
        public static Result Execute(ZentanorExternalCommandEntry entry, ExternalCommandData data, ref string message, ElementSet elements)
        {
            Assembly assembly = ZentanorPinnedAssemblyLoader.LoadExact(entry.AddressedAssemblyPath, entry.AssemblyIdentity, entry.AssemblyLength, entry.AssemblySha256);
            // The exact-case lookup keeps the signed entry type name strict, as for module commands.
            IExternalCommand command = Activator.CreateInstance(assembly.GetType(entry.EntryType, true, false)) as IExternalCommand;
            if (command == null) throw new InvalidDataException("The external package command does not implement the Revit command contract.");
            return command.Execute(data, ref message, elements);
        }
    }
}
