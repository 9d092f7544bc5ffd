/*
 * Supplies two reflection-based helpers for the module adapter. ZentanorToolQuiescence reads
 * private static fields of the exporter's window manager by name. It reports Idle only when the
 * executing flag is false and the window and dispatcher fields are both null. A missing type or
 * field, a non-Boolean flag, or any other exception becomes a Busy result naming the exception
 * type. ZentanorExporterStartupRecovery forces the modeless module's private initialized flag to
 * true, then calls its Shutdown, and serves as the first step of the adapter's cleanup.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;

namespace Zalnetra.QuasaLin.SeparatedModule {

/// Activity probe for Smart Exporter's window. Every required private field
/// must exist; silence is not evidence of quiescence.
internal static class ZentanorToolQuiescence {
    public static ZentanorModuleActivity GetActivity() {
        try {
            var executing = RequiredStaticBoolean(
                "Rocks.ArrayFamilyByPath.SmartExporterWindowManager", "executing");
            if (executing) return Busy("Smart Exporter is executing.");
            // Either field being non-null counts as busy. StaticField throws if a field is absent,
            // and the catch turns that into Busy rather than Idle.
            if (StaticField("Rocks.ArrayFamilyByPath.SmartExporterWindowManager", "window") != null ||
                StaticField("Rocks.ArrayFamilyByPath.SmartExporterWindowManager", "dispatcher") != null)
                return Busy("Smart Exporter has an open window or external-event dispatcher.");
            return ZentanorModuleActivity.Idle;
        }
        catch (Exception exception) {
            return Busy("Quiescence could not be proven: " +
                exception.GetType().Name + ".");
        }
    }

    /// <summary>
    /// Both flags are set, so the adapter's PrepareStop refuses the stop for every busy result from
    /// this class.
    /// </summary>
    private static ZentanorModuleActivity Busy(string detail) {
        return new ZentanorModuleActivity(true, true, detail);
    }

    private static object StaticField(string typeName, string fieldName) {
        var type = RequiredType(typeName);
        // Only non-public static fields are searched, so a field made public would be reported
        // missing and the tool would appear busy.
        var field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
        if (field == null) throw new MissingFieldException(typeName, fieldName);
        return field.GetValue(null);
    }

    private static object RequiredStaticField(string typeName, string fieldName) {
        var value = StaticField(typeName, fieldName);
        if (value == null) throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable.");
        return value;
    }

    private static bool RequiredStaticBoolean(string typeName, string fieldName) {
        // The as bool? conversion yields null for a null or non-Boolean value, which is reported
        // as an error instead of being read as false.
        var value = StaticField(typeName, fieldName) as bool?;
        if (value == null) throw new InvalidOperationException(typeName + "." + fieldName + " is not Boolean.");
        return value.Value;
    }

    private static int RequiredCount(object value) {
        // Looks up Count on the runtime type, public or not, and requires it to be an int before
        // unboxing.
        var property = value.GetType().GetProperty("Count",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (property == null || property.PropertyType != typeof(int)) {
            throw new MissingMemberException(value.GetType().FullName, "Count");
        }
        return (int)property.GetValue(value, null);
    }

    private static int RequiredCollectionCount(object owner, string fieldName) {
        var field = owner.GetType().GetField(fieldName,
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
        var collection = field.GetValue(owner) as System.Collections.ICollection;
        if (collection == null) {
            throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not a collection.");
        }
        return collection.Count;
    }

    private static bool ControllerOwnsWork(object controller) {
        // A disposed controller reports no work even if form or displayedRun still hold values.
        // Otherwise an open form or a displayed run means work, and if neither is set, a non-empty
        // requests collection does.
        if (RequiredInstanceBoolean(controller, "disposed")) return false;
        if (InstanceField(controller, "form") != null ||
            InstanceField(controller, "displayedRun") != null) {
            return true;
        }
        var requests = InstanceField(controller, "requests");
        if (requests == null) throw new InvalidOperationException("Model Check request queue is unavailable.");
        return RequiredCount(requests) != 0;
    }

    private static object InstanceField(object owner, string fieldName) {
        var field = owner.GetType().GetField(fieldName,
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
        return field.GetValue(owner);
    }

    private static bool RequiredInstanceBoolean(object owner, string fieldName) {
        var value = InstanceField(owner, fieldName) as bool?;
        if (value == null) throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not Boolean.");
        return value.Value;
    }

    private static Type RequiredType(string typeName) {
        // Searches only this assembly, by full name, and returns null instead of throwing, so the
        // missing case is turned into TypeLoadException here.
        var type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
        if (type == null) throw new TypeLoadException(typeName);
        return type;
    }
}

internal static class ZentanorExporterStartupRecovery {
    public static void Shutdown(UIControlledApplication application) {
        var moduleType = typeof(Rocks.ArrayFamilyByPath.SmartExporterModelessModule);
        var initialized = moduleType.GetField("initialized", BindingFlags.Static | BindingFlags.NonPublic);
        if (initialized == null)
            throw new MissingFieldException(moduleType.FullName, "initialized");
        // The flag is set to true whatever its current value, including after a start that did not
        // finish. If the field is missing, the exception comes before Shutdown is called and the
        // adapter's cleanup fails.
        initialized.SetValue(null, true);
        Rocks.ArrayFamilyByPath.SmartExporterModelessModule.Shutdown(application);
    }
}
}
