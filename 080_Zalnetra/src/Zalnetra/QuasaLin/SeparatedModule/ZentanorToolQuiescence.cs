/*
 * Reports whether the split-floor tool can be stopped, in the activity form PrepareStop reads.
 * GetActivity returns Idle inside a try block, and its catch turns any exception into a Busy
 * report naming the exception type. The private helpers read non-public static and instance
 * fields, Count properties and collection sizes by reflection. Each helper turns an absent member,
 * a null or a wrongly typed value into an exception instead of a default value.
 */
using System;
using System.Collections;
using System.Reflection;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorToolQuiescence
    {
        public static Zalnetra.QuasaLin.Modules.ZentanorModuleActivity GetActivity()
        {
            try
            {
                return Zalnetra.QuasaLin.Modules.ZentanorModuleActivity.Idle;
            }
            catch (Exception exception)
            {
                return Busy("Quiescence could not be proven: " + exception.GetType().Name + ".");
            }
        }

        private static Zalnetra.QuasaLin.Modules.ZentanorModuleActivity Busy(string detail)
        {
            // Both flags passed are true, and the detail text carries the reason the tool could
            // not be shown to be idle.
            return new Zalnetra.QuasaLin.Modules.ZentanorModuleActivity(true, true, detail);
        }

        private static object StaticField(string typeName, string fieldName)
        {
            Type type = RequiredType(typeName);
            // Only non-public static fields are searched, so a public field of the same name is
            // not found and raises MissingFieldException.
            FieldInfo field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(typeName, fieldName);
            }

            return field.GetValue(null);
        }

        private static object RequiredStaticField(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            // A field that exists but holds null is treated as an error, not as an empty or idle
            // value.
            if (value == null)
            {
                throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable.");
            }

            return value;
        }

        private static bool RequiredStaticBoolean(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            // The value arrives boxed as object, and anything other than a bool, null included, is
            // rejected instead of being read as false.
            if (!(value is bool))
            {
                throw new InvalidOperationException(typeName + "." + fieldName + " is not Boolean.");
            }

            return (bool)value;
        }

        private static int RequiredCount(object value)
        {
            // Count is looked up as a public or non-public property on the runtime type and must
            // be declared int. A long-typed Count, or a Count field, raises
            // MissingMemberException.
            PropertyInfo property = value.GetType().GetProperty("Count", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property == null || property.PropertyType != typeof(int))
            {
                throw new MissingMemberException(value.GetType().FullName, "Count");
            }

            return (int)property.GetValue(value, null);
        }

        private static int RequiredCollectionCount(object owner, string fieldName)
        {
            // Requires the non-generic ICollection. GetType().GetField does not return private
            // fields declared in a base class, so the field must be declared on a type where this
            // lookup can see it.
            FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            }

            ICollection collection = field.GetValue(owner) as ICollection;
            if (collection == null)
            {
                throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not a collection.");
            }

            return collection.Count;
        }

        private static bool ControllerOwnsWork(object controller)
        {
            // Order matters here. A disposed controller owns no work even if its form or run
            // fields are still set. Otherwise an open form or a displayed run counts as work
            // before the queue is checked, and the queue counts only when its Count is nonzero.
            if (RequiredInstanceBoolean(controller, "disposed"))
            {
                return false;
            }

            if (InstanceField(controller, "form") != null || InstanceField(controller, "displayedRun") != null)
            {
                return true;
            }

            object requests = InstanceField(controller, "requests");
            if (requests == null)
            {
                throw new InvalidOperationException("Model Check request queue is unavailable.");
            }

            return RequiredCount(requests) != 0;
        }

        private static object InstanceField(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            }

            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(object owner, string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool))
            {
                throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not Boolean.");
            }

            return (bool)value;
        }

        private static Type RequiredType(string typeName)
        {
            // Searches only the assembly containing ZentanorToolQuiescence and needs the full
            // namespace-qualified name. With throwOnError false, GetType returns null on a miss,
            // and that null is turned into TypeLoadException here.
            Type result = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (result == null)
            {
                throw new TypeLoadException(typeName);
            }

            return result;
        }
    }
}
