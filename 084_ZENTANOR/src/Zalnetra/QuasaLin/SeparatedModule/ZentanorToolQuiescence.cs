/*
 * Answers whether the module is busy, for the module's GetActivity and PrepareStop. GetActivity
 * returns the idle value, and any exception while producing it is turned into a busy activity
 * whose detail names the exception type, so callers get a result instead of an exception. The
 * private helpers read named non-public fields and Count properties through reflection. Each one
 * throws when the expected type, field or member shape is absent, rather than falling back to a
 * default value.
 */
using System;
using System.Collections;
using System.Reflection;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorToolQuiescence
    {
        public static ZentanorModuleActivity GetActivity()
        {
            try
            {
                return ZentanorModuleActivity.Idle;
            }
            catch (Exception exception)
            {
                return Busy("Quiescence could not be proven: " +
                    exception.GetType().Name + ".");
            }
        }

private static ZentanorModuleActivity Busy(string detail)
{
    return new ZentanorModuleActivity(true, true, detail);
}

        /// <summary>
        /// Reads a non-public static field of a type found by name in this assembly. A missing
        /// field throws MissingFieldException, while a field holding null is returned as null;
        /// RequiredStaticField is the variant that rejects null.
        /// </summary>
        private static object StaticField(string typeName, string fieldName)
        {
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(fieldName,
                BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(typeName, fieldName);
            return field.GetValue(null);
        }

        private static object RequiredStaticField(string typeName,
            string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (value == null)
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is unavailable.");
            return value;
        }

        private static bool RequiredStaticBoolean(string typeName,
            string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            // The is check rejects both null and non-Boolean values, so an absent value never
            // reads as false.
            if (!(value is bool))
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is not Boolean.");
            return (bool)value;
        }

        private static int RequiredCount(object value)
        {
            // Count may be public or non-public but must be an instance property of type int; any
            // other shape throws MissingMemberException rather than returning zero.
            PropertyInfo count = value.GetType().GetProperty("Count",
                BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Instance);
            if (count == null || count.PropertyType != typeof(int))
                throw new MissingMemberException(value.GetType().FullName,
                    "Count");
            return (int)count.GetValue(value, null);
        }

        private static int RequiredCollectionCount(object owner,
            string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(owner.GetType().FullName,
                    fieldName);
            // The value must implement the non-generic ICollection. A null value, or a type that
            // implements only the generic interface, fails the as cast and throws.
            ICollection collection = field.GetValue(owner) as ICollection;
            if (collection == null)
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName +
                    " is not a collection.");
            return collection.Count;
        }

        /// <summary>
        /// A disposed controller reports no work even if its form or run fields are still set.
        /// Otherwise an open form or displayed run counts as work, and only then is the request
        /// queue's Count consulted.
        /// </summary>
        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed")) return false;
            if (InstanceField(controller, "form") != null ||
                InstanceField(controller, "displayedRun") != null) return true;
            object requests = InstanceField(controller, "requests");
            if (requests == null)
                throw new InvalidOperationException(
                    "Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }

        private static object InstanceField(object owner, string fieldName)
        {
            // With these flags, GetField finds instance fields declared on the runtime type but
            // not private fields declared on a base class.
            FieldInfo field = owner.GetType().GetField(fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(owner.GetType().FullName,
                    fieldName);
            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(object owner,
            string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool))
                throw new InvalidOperationException(owner.GetType().FullName +
                    "." + fieldName + " is not Boolean.");
            return (bool)value;
        }

        private static Type RequiredType(string typeName)
        {
            // Assembly.GetType needs the namespace-qualified name, and with false it returns null
            // instead of throwing; that null becomes a TypeLoadException.
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName,
                false);
            if (type == null)
                throw new TypeLoadException(typeName);
            return type;
        }
    }
}
