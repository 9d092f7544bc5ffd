/*
 * Supporting types for moving shared parameters between family documents. ParameterIdentity
 * describes one parameter, TransferPlan classifies a source parameter against a target's
 * parameters, and AcquiredFamily closes a family document it owns when it is disposed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.SharedParameterTransfer
{
    /// <summary>
    /// Compares by object identity and ignores any overridden Equals or GetHashCode, so two
    /// distinct instances with equal content stay separate keys.
    /// </summary>
    internal sealed class ReferenceIdentityComparer<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ReferenceIdentityComparer<T> Instance = new ReferenceIdentityComparer<T>();
        public bool Equals(T left, T right) { return object.ReferenceEquals(left, right); }
        public int GetHashCode(T value) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value); }
    }

    internal sealed class ParameterIdentity
    {
        public Guid Guid;
        public string Name;
        public string DataType;
        public string Group;
        public bool Instance;
        public override string ToString() { return Name + "  |  " + (Instance ? "Instance" : "Type"); }
    }

    internal static class TransferPlan
    {
        /// <summary>
        /// Returns null when there is no clash. Example: a target parameter with the same GUID but
        /// Type instead of Instance gives the different-definition message. With no GUID match, a
        /// target named "width" against a source named "Width" still gives the name conflict,
        /// because that check ignores case while the GUID branch compares names exactly.
        /// </summary>
        internal static string Conflict(ParameterIdentity source, IEnumerable<ParameterIdentity> target)
        {
            // Empty GUIDs never match, so a source with Guid.Empty falls through to the name
            // check.
            ParameterIdentity sameGuid = target.FirstOrDefault(p => p.Guid != Guid.Empty && p.Guid == source.Guid);
            if (sameGuid != null)
                return sameGuid.Name == source.Name && sameGuid.DataType == source.DataType &&
                    sameGuid.Instance == source.Instance && sameGuid.Group == source.Group ?
                    "Already present" : "Conflict: this GUID has a different definition";
            return target.Any(p => string.Equals(p.Name, source.Name, StringComparison.OrdinalIgnoreCase)) ?
                "Conflict: this name belongs to another parameter" : null;
        }
    }

    internal sealed class FamilyChoice
    {
        internal string Key;
        internal string Label;
        internal string Path;
        internal Document OpenDocument;
        internal Document Project;
        internal Family Family;
        public override string ToString() { return Label; }
    }

    internal sealed class ParameterSnapshot
    {
        internal ParameterIdentity Identity;
        internal bool Visible;
        internal bool UserModifiable;
        internal bool HideWhenNoValue;
        internal bool Reporting;
        internal string Description;
        internal ForgeTypeId Type;
        internal ForgeTypeId Group;
        public override string ToString() { return Identity.ToString(); }
    }

    internal sealed class AcquiredFamily : IDisposable
    {
        internal Document Document;
        internal bool Owned;
        /// <summary>
        /// Only owned documents are closed, and they are closed without saving. If Close returns
        /// false, the exception skips Release; a document that is already invalid goes straight to
        /// Release.
        /// </summary>
        public void Dispose()
        {
            if (!Owned || Document == null) return;
            if (Document.IsValidObject && !Document.Close(false))
                throw new InvalidOperationException("The temporary family could not be closed.");
            TransferCommand.Release(Document);
        }
    }
}
