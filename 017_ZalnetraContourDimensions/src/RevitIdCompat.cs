/*
 * Converts between ElementId and its long value, rejecting a null id with ArgumentNullException.
 */
using System;
using Autodesk.Revit.DB;

namespace Zalnetra.ContourDimensions {
    internal static class RevitIdCompat {
        internal static long Value(ElementId id) {
            if (id == null) throw new ArgumentNullException("id");
            return id.Value;
        }
        internal static ElementId Create(long value) {
            return new ElementId(value);
        }
    }
}
