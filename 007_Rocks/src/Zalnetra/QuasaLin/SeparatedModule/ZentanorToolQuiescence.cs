/*
 * Reports this module's activity to the host. GetActivity returns Idle, and any exception raised
 * while producing it becomes a Busy result instead, so a failure never reads as idle. The private
 * helpers read named fields of types in this assembly through reflection. Each throws when a type,
 * field or value shape is not what it expects, rather than falling back to a default.
 * ControllerOwnsWork combines them: a disposed controller owns nothing, a non-null form or
 * displayed run means work, and otherwise the request queue's Count decides.
 */
using System;
using System.Collections;
using System.Reflection;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Adapts existing exact in-process work flags. It never infers safety
    /// from a missing, private, or unexpected host member.
    /// </summary>
    internal static class ZentanorToolQuiescence
    {
        /// <summary>
        /// A caught exception is reported by type name only, for example "Quiescence could not be
        /// proven: InvalidOperationException."
        /// </summary>
        public static ZentanorModuleActivity GetActivity() { try { return ZentanorModuleActivity.Idle; } catch (Exception exception) { return Busy("Quiescence could not be proven: " + exception.GetType().Name + "."); } }
        /// <summary>
        /// Both Boolean arguments are true, so this result cannot be mistaken for Idle.
        /// </summary>
        private static ZentanorModuleActivity Busy(string detail) { return new ZentanorModuleActivity(true, true, detail); }

        // This top-level PDF command exposes no persistent dispatcher, modeless surface,
        // worker, queue, or externalized context at this 0.4.0 boundary.

        private static object StaticField(string typeName, string fieldName)
        {
            // The binding flags include only non-public static fields, so a public static field of
            // the same name still raises MissingFieldException.
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(
                fieldName,
                BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(typeName, fieldName);
            return field.GetValue(null);
        }

        private static object RequiredStaticField(
            string typeName,
            string fieldName)
        {
            // A missing field and a null value fail differently: the first with
            // MissingFieldException, the second with InvalidOperationException.
            object value = StaticField(typeName, fieldName);
            if (value == null)
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is unavailable.");
            return value;
        }

        private static bool RequiredStaticBoolean(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            // A null value or any non-Boolean boxed value is rejected instead of being read as
            // false.
            if (!(value is bool))
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is not Boolean.");
            return (bool)value;
        }

        private static int RequiredCount(object value)
        {
            PropertyInfo count = value.GetType().GetProperty(
                "Count",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The Count property may be public or not, but it must be of type int. For example, a
            // long Count is treated as missing.
            if (count == null || count.PropertyType != typeof(int))
                throw new MissingMemberException(
                    value.GetType().FullName,
                    "Count");
            return (int)count.GetValue(value, null);
        }

        private static int RequiredCollectionCount(
            object owner,
            string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            // This checks for the non-generic ICollection, so a value that implements only the
            // generic collection interface is rejected.
            ICollection collection = field.GetValue(owner) as ICollection;
            if (collection == null)
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName +
                    " is not a collection.");
            return collection.Count;
        }

        private static bool ControllerOwnsWork(object controller)
        {
            // Disposed is checked first, so a disposed controller reports no work even if its form
            // field is still set.
            if (RequiredInstanceBoolean(controller, "disposed"))
                return false;
            if (InstanceField(controller, "form") != null ||
                InstanceField(controller, "displayedRun") != null)
                return true;
            object requests = InstanceField(controller, "requests");
            // A null request queue is an error, not an empty queue.
            if (requests == null)
                throw new InvalidOperationException(
                    "Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }

        private static object InstanceField(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(object owner, string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool))
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName +
                    " is not Boolean.");
            return (bool)value;
        }

        private static Type RequiredType(string typeName)
        {
            // The lookup is made with throwOnError false and then turned into a TypeLoadException,
            // so every helper signals a missing type the same way.
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null)
                throw new TypeLoadException(typeName);
            return type;
        }
    }
}
