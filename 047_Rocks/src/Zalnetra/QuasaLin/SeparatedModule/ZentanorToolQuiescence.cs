using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;

using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule {
    /// <summary>Tool Model Check quiescence adapter.</summary>
    internal static class ZentanorToolQuiescence {
        /// <summary>Returns Tool Model Check displayed-run, queue, and open-result state for QuasaLin.</summary>
        /// <returns>Idle or fail-closed busy state.</returns>
        public static ZentanorModuleActivity GetActivity() {
            // Any reflection failure below, such as a renamed type or field or a wrong field type,
            // falls to the catch and reports busy, so a changed controller can never be read as
            // idle.
            try {
                // A null instance means no controller has been created or retained, which counts
                // as idle; only a present controller is inspected.
                var controller = StaticField(
                    "Rocks.ArrayFamilyByPath.ModelCheck.Services.ZalnetraCheckModelessController",
                    "instance");
                // The check runs through reflection because the controller type and its fields are
                // private to the tool; every field name here must match that type exactly.
                if (controller != null && ControllerOwnsWork(controller)) {
                    return Busy("Model Check has an open result, displayed run, or queued request.");
                }
                return ZentanorModuleActivity.Idle;
            } catch (Exception exception) {
                // Only the exception type name goes into the detail, which keeps the diagnostic
                // text short and fixed in form.
                return Busy("Quiescence could not be proven: " + exception.GetType().Name + ".");
            }
        }

        /// <summary>Creates a fail-closed active and busy activity snapshot.</summary>
        /// <param name="detail">Diagnostic detail.</param>
        /// <returns>The snapshot.</returns>
        private static ZentanorModuleActivity Busy(string detail) {
            // Both flags are set together, so any caller testing either the active or the busy
            // flag holds off.
            return new ZentanorModuleActivity(true, true, detail);
        }

        /// <summary>Reads a required private static field.</summary>
        /// <param name="typeName">Type name.</param>
        /// <param name="fieldName">Field name.</param>
        /// <returns>The field value.</returns>
        private static object StaticField(string typeName, string fieldName) {
            var type = RequiredType(typeName);
            // Only non-public static fields are searched, so a field made public would raise
            // MissingFieldException and read as busy.
            var field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) {
                throw new MissingFieldException(typeName, fieldName);
            }
            // A null value is returned as is; callers that need a value must check it themselves.
            return field.GetValue(null);
        }
        /// <summary>Reads a required private static field value.</summary>
        /// <param name="typeName">Type name.</param>
        /// <param name="fieldName">Field name.</param>
        /// <returns>The non-null field value.</returns>
        private static object RequiredStaticField(string typeName, string fieldName) {
            var value = StaticField(typeName, fieldName);
            if (value == null) {
                throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable.");
            }
            return value;
        }
        /// <summary>Reads a required private static Boolean field.</summary>
        /// <param name="typeName">Type name.</param>
        /// <param name="fieldName">Field name.</param>
        /// <returns>The Boolean value.</returns>
        private static bool RequiredStaticBoolean(string typeName, string fieldName) {
            var value = StaticField(typeName, fieldName);
            // A missing field gives null here, which also fails this test, so absent and wrongly
            // typed fields both throw.
            if (!(value is bool)) {
                throw new InvalidOperationException(typeName + "." + fieldName + " is not Boolean.");
            }
            return (bool)value;
        }

        /// <summary>Reads a required public or private collection count.</summary>
        /// <param name="value">Collection value.</param>
        /// <returns>The non-negative count.</returns>
        private static int RequiredCount(object value) {
            // Count is looked up by reflection rather than through ICollection, so any queue type
            // with an int Count property works, including a private one.
            var property = value.GetType().GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // A Count of any other type, such as long, is refused rather than converted.
            if (property == null || property.PropertyType != typeof(int)) {
                throw new MissingMemberException(value.GetType().FullName, "Count");
            }
            return (int)property.GetValue(value, null);
        }

        /// <summary>Reads a required private collection count from an instance owner.</summary>
        /// <param name="owner">Owner object.</param>
        /// <param name="fieldName">Collection field name.</param>
        /// <returns>The non-negative count.</returns>
        private static int RequiredCollectionCount(object owner, string fieldName) {
            var field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) {
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            }
            // The "as" cast gives null both for a null field and for a non-collection value, and
            // both throw the same error.
            var collection = field.GetValue(owner) as ICollection;
            if (collection == null) {
                throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not a collection.");
            }
            return collection.Count;
        }

        /// <summary>Determines whether one retained controller owns work or open result state.</summary>
        /// <param name="controller">Controller object.</param>
        /// <returns>true when the controller is active.</returns>
        private static bool ControllerOwnsWork(object controller) {
            // A disposed controller owns nothing, so its other fields are not read at all.
            if (RequiredInstanceBoolean(controller, "disposed")) {
                return false;
            }
            // An open form or a shown run is enough for busy, so the queue is read only when both
            // are null.
            if (InstanceField(controller, "form") != null || InstanceField(controller, "displayedRun") != null) {
                return true;
            }
            var requests = InstanceField(controller, "requests");
            // A null queue cannot prove idle and is treated as a failure, not as empty.
            if (requests == null) {
                throw new InvalidOperationException("Model Check request queue is unavailable.");
            }
            // Any nonzero count means busy; a negative count, which no standard collection
            // returns, would also report busy.
            return RequiredCount(requests) != 0;
        }

        /// <summary>Reads a required private instance field.</summary>
        /// <param name="owner">Owner object.</param>
        /// <param name="fieldName">Field name.</param>
        /// <returns>The field value.</returns>
        private static object InstanceField(object owner, string fieldName) {
            var field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) {
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            }
            return field.GetValue(owner);
        }

        /// <summary>Reads a required private instance Boolean field.</summary>
        /// <param name="owner">Owner object.</param>
        /// <param name="fieldName">Field name.</param>
        /// <returns>The Boolean value.</returns>
        private static bool RequiredInstanceBoolean(object owner, string fieldName) {
            var value = InstanceField(owner, fieldName);
            if (!(value is bool)) {
                throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not Boolean.");
            }
            return (bool)value;
        }

        /// <summary>Resolves a required type from the current assembly.</summary>
        /// <param name="typeName">Metadata type name.</param>
        /// <returns>The required type.</returns>
        private static Type RequiredType(string typeName) {
            // Only this add-in's own assembly is searched, so the controller must be built into
            // the same assembly; the name uses metadata form, with '+' for nested types.
            var type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) {
                throw new TypeLoadException(typeName);
            }
            return type;
        }
    }
}
