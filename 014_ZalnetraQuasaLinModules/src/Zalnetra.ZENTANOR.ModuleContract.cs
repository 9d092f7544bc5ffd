/*
 * Defines the version-1 contract between a Revit add-in host and the modules it loads. It has data
 * carriers for a module's identity, command bindings, activity, stop requests and exported state,
 * the interfaces a module implements, and the host services it can ask for. A module implementing
 * IZentanorModuleV1 is started with an IZentanorModuleHostV1. Through the host it fetches services
 * by id and version, takes busy leases, reads and writes session state, and reports events.
 * ZentanorRuntimeCompatibility maps a Revit year to the runtime family that must go with it and
 * checks that a year and family pair agree.
 */
using System;
using System.Reflection;

namespace Zalnetra.QuasaLin.Modules
{
    public static class ZentanorModuleContract
    {
        public const int Version = 1;
        /// <summary>
        /// 16 * 1024 * 1024 is 16,777,216 bytes (16 MiB). Nothing in this file checks a payload
        /// against this limit.
        /// </summary>
        public const int MaximumStateBytes = 16 * 1024 * 1024;
    }

    /// <summary>
    /// Values are numbered explicitly, so a stored or transmitted integer keeps its meaning if
    /// members are reordered.
    /// </summary>
    public enum ZentanorCommandReadiness
    {
        Ready = 0,
        Pending = 1,
        Refused = 2
    }

    public sealed class ZentanorModuleDescriptor
    {
        public string ModuleId { get; set; }
        public string Release { get; set; }
        public string AssemblyIdentity { get; set; }
        public string RuntimeFamily { get; set; }
        public string SurfaceSchemaSha256 { get; set; }
        public int ContractVersion { get; set; }
        public int MinimumRevitYear { get; set; }
        public int MaximumRevitYear { get; set; }
    }

    public sealed class ZentanorCommandBinding
    {
        public string CommandId { get; set; }
        public string EntryType { get; set; }
    }

    public sealed class ZentanorModuleActivity
    {
        /// <summary>
        /// All three properties have private setters, so an activity is fixed once it is
        /// constructed.
        /// </summary>
        public ZentanorModuleActivity(bool isBusy, bool hasPendingWork, string detail)
        {
            IsBusy = isBusy;
            HasPendingWork = hasPendingWork;
            // A null detail becomes an empty string, so readers of Detail never need a null check.
            Detail = detail ?? string.Empty;
        }

        public bool IsBusy { get; private set; }
        public bool HasPendingWork { get; private set; }
        public string Detail { get; private set; }
        /// <summary>
        /// One shared instance can be handed out because its private setters keep other code from
        /// changing it.
        /// </summary>
        public static readonly ZentanorModuleActivity Idle = new ZentanorModuleActivity(false, false, string.Empty);
    }

    public sealed class ZentanorModuleStateEnvelope
    {
        public string ModuleId { get; set; }
        public int SchemaVersion { get; set; }
        public string Scope { get; set; }
        public string ScopeKey { get; set; }
        public byte[] Payload { get; set; }
    }

    public sealed class ZentanorModuleStopContext
    {
        /// <summary>
        /// Reason and RequestedUtc are set only here. The timestamp is taken as given, with no
        /// check that its Kind is UTC.
        /// </summary>
        public ZentanorModuleStopContext(ZentanorModuleStopReason reason, DateTime requestedUtc)
        {
            Reason = reason;
            RequestedUtc = requestedUtc;
        }

        public ZentanorModuleStopReason Reason { get; private set; }
        public DateTime RequestedUtc { get; private set; }
    }

    /// <summary>
    /// Ready, Busy and Rejected match the factory methods on ZentanorModuleStopDecision.
    /// </summary>
    public enum ZentanorModuleStopDisposition
    {
        Ready = 0,
        Busy = 1,
        Rejected = 2
    }

    public sealed class ZentanorModuleStopDecision
    {
        /// <summary>
        /// Ready leaves Detail null, while Busy and Rejected turn a null detail into an empty
        /// string. Code reading Detail after Ready must allow for null.
        /// </summary>
        public static ZentanorModuleStopDecision Ready()
        {
            return new ZentanorModuleStopDecision { Disposition = ZentanorModuleStopDisposition.Ready };
        }

        public static ZentanorModuleStopDecision Busy(string detail)
        {
            return new ZentanorModuleStopDecision { Disposition = ZentanorModuleStopDisposition.Busy, Detail = detail ?? string.Empty };
        }

        public static ZentanorModuleStopDecision Rejected(string detail)
        {
            return new ZentanorModuleStopDecision { Disposition = ZentanorModuleStopDisposition.Rejected, Detail = detail ?? string.Empty };
        }

        /// <summary>
        /// Unlike ZentanorModuleActivity, these setters are public, so a decision can be changed
        /// after a factory method creates it.
        /// </summary>
        public ZentanorModuleStopDisposition Disposition { get; set; }
        public string Detail { get; set; }
    }

    public static class ZentanorHostServiceIds
    {
        /// <summary>
        /// Ids starting with "revit." name Revit-side objects and ids starting with "zentanor."
        /// name host services. GetService also takes a separate version number alongside the id.
        /// </summary>
        public const string UiControlledApplication = "revit.ui-controlled-application";
        public const string ToolsRibbonPanel = "revit.ribbon.tools";
        public const string PdcRibbonPanel = "revit.ribbon.pdc";
        public const string ExperimentalRibbonPanel = "revit.ribbon.experimental";
        public const string GraphicPropertiesSurface = "zentanor.ribbon.graphic-properties.v1";
        public const string CommandRouter = "zentanor.command-router.v1";
        public const string EventBroker = "zentanor.event-broker.v1";
        public const string ExternalEventQueue = "zentanor.external-event-queue.v1";
        public const string ModelessWindowRegistry = "zentanor.modeless-window-registry.v1";
        public const string RibbonComposer = "zentanor.ribbon-composer.v1";
        public const string SessionObjectIdentity = "zentanor.session-object-identity.v1";
        public const string SessionObjectTransition = "zentanor.session-object-transition.v1";
    }

    /// <summary>
    /// Explicit numbers keep each reason's integer value stable.
    /// </summary>
    public enum ZentanorModuleStopReason
    {
        Upgrade = 0,
        Rollback = 1,
        RevitShutdown = 2,
        ActivationFailureCleanup = 3
    }

    /// <summary>
    /// The member order shows the lifecycle surface: Start receives the host, GetActivity and
    /// PrepareStop let the module describe whether it can stop, ExportState and ImportState carry
    /// state across, and Stop ends the module.
    /// </summary>
    public interface IZentanorModuleV1
    {
        ZentanorModuleDescriptor Descriptor { get; }
        ZentanorCommandBinding[] Commands { get; }
        void Start(IZentanorModuleHostV1 host);
        ZentanorModuleActivity GetActivity();
        ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context);
        ZentanorModuleStateEnvelope ExportState();
        void ImportState(ZentanorModuleStateEnvelope state);
        void Stop(ZentanorModuleStopContext context);
    }

    /// <summary>
    /// This is separate from IZentanorModuleV1, so a module type may implement it or not.
    /// </summary>
    public interface IZentanorModuleCommandReadinessV1
    {
        ZentanorCommandReadiness CommandReadiness { get; }
    }

    public interface IZentanorModuleHostV1
    {
        int RevitYear { get; }
        string RuntimeFamily { get; }
        /// <summary>
        /// Services are looked up by one of the ZentanorHostServiceIds strings together with a
        /// version number.
        /// </summary>
        object GetService(string serviceId, int serviceVersion);
        /// <summary>
        /// The lease is IDisposable, so a caller can scope it with a using block.
        /// GetOutstandingLeaseCount reports a count per module id.
        /// </summary>
        IZentanorBusyLeaseV1 AcquireBusyLease(string moduleId, string activity);
        int GetOutstandingLeaseCount(string moduleId);
        /// <summary>
        /// State is keyed by module id plus state key and stored as raw bytes, so encoding the
        /// bytes is up to the module.
        /// </summary>
        byte[] ReadSessionState(string moduleId, string stateKey);
        void WriteSessionState(string moduleId, string stateKey, byte[] value);
        void DeleteSessionState(string moduleId, string stateKey);
        void Report(string moduleId, string eventName, string detail);
    }

    public interface IZentanorBusyLeaseV1 : IDisposable
    {
        string ModuleId { get; }
        string Activity { get; }
    }

    public interface IZentanorModelessWindowRegistryV1
    {
        /// <summary>
        /// The returned IDisposable lets the caller end the registration. The requestClose callback
        /// receives a string and returns a bool.
        /// </summary>
        IDisposable Register(
            string moduleId,
            string windowId,
            string scopeKey,
            Func<string, bool> requestClose);
    }

    public interface IZentanorHostEventBrokerV1
    {
        IDisposable Subscribe(string moduleId, string eventId, Action<object> callback);
    }

    public interface IZentanorExternalEventQueueV1
    {
        string State { get; }
        /// <summary>
        /// Enqueue returns a string, and Cancel returns an int count for one module and scope key.
        /// </summary>
        string Enqueue(string moduleId, string requestId, byte[] payload);
        int Cancel(string moduleId, string scopeKey, string reason);
        void DisposeInApiContext(string moduleId);
    }

    public interface IZentanorRibbonComposerV1
    {
        void SetPresentation(
            string controlId,
            string text,
            string toolTip,
            string largeIcon,
            string smallIcon,
            bool enabled,
            bool visible);
        string GetChoice(string controlId);
        void SetChoice(string controlId, string choiceId);
    }

    public interface IZentanorRibbonControlBindingV1
    {
        void BindRibbonControl(string commandId, object control);
    }

    public interface IZentanorRibbonLongDescriptionComposerV1
    {
        void SetLongDescription(string controlId, string longDescription);
    }

    public interface IZentanorSessionObjectIdentityV1
    {
        /// <summary>
        /// GetOrCreateToken maps an object to a string token, and Resolve takes such a token back
        /// to an object.
        /// </summary>
        string GetOrCreateToken(object value);
        object Resolve(string token);
    }

    public interface IZentanorSessionObjectTransitionV1
    {
        /// <summary>
        /// The transition lease is IDisposable and records the module id it was begun for.
        /// </summary>
        IZentanorSessionObjectTransitionLeaseV1 BeginTransition(string moduleId);
    }

    public interface IZentanorSessionObjectTransitionLeaseV1 : IDisposable
    {
        string ModuleId { get; }
    }

    public interface IZentanorToolsPublishModuleV1
    {
        void SetVerifiedToolsPackage(IZentanorToolsPublishPackageV1 package);
    }

    public interface IZentanorToolsPublishPackageV1
    {
        Assembly Engine { get; }
        string ManifestPath { get; }
        string ManifestSha256 { get; }
        string AssemblySha256 { get; }
        string SigningKeyId { get; }
        string Channel { get; }
    }

    /// <summary>
    /// Adds asynchronous preparation to the publish-module interface. PrepareToolsPackage returns a
    /// Task that can be awaited, and cancellation is a separate call.
    /// </summary>
    public interface IZentanorToolsPublishPreparationV1 : IZentanorToolsPublishModuleV1
    {
        System.Threading.Tasks.Task PrepareToolsPackage(IZentanorModuleHostV1 host);
        void CancelToolsPreparation();
    }

    public static class ZentanorRuntimeCompatibility
    {
        public const int FirstSupportedRevitYear = 2019;
        public const int LastSupportedRevitYear = 2027;
        public const string NetFramework = "netfx";
        public const string Net8 = "net8";
        public const string Net10 = "net10";

        /// <summary>
        /// Both bounds are inclusive: 2019 and 2027 are supported, while 2018 and 2028 are not.
        /// </summary>
        public static bool IsSupportedRevitYear(int revitYear)
        {
            return revitYear >= FirstSupportedRevitYear && revitYear <= LastSupportedRevitYear;
        }

        public static string GetRuntimeFamily(int revitYear)
        {
            // Unsupported years throw here before any mapping, so the ranges below only ever see
            // 2019 through 2027.
            if (!IsSupportedRevitYear(revitYear))
            {
                throw new ArgumentOutOfRangeException("revitYear");
            }

            // Years 2019 to 2024 map to "netfx", 2025 and 2026 to "net8", and 2027 to "net10".
            if (revitYear <= 2024)
            {
                return NetFramework;
            }

            if (revitYear <= 2026)
            {
                return Net8;
            }

            return Net10;
        }

        public static bool IsSupportedRuntimeFamily(string runtimeFamily)
        {
            // The == operator compares strings ordinally and by case, so "NET8" or null returns
            // false.
            return runtimeFamily == NetFramework ||
                runtimeFamily == Net8 ||
                runtimeFamily == Net10;
        }

        /// <summary>
        /// Checks run in order: the year is in range, the family is one of the three known strings,
        /// and the family matches the year. For example, (2025, "netfx") passes the first two
        /// checks but fails the third, because GetRuntimeFamily(2025) returns "net8".
        /// </summary>
        public static void Validate(int revitYear, string runtimeFamily)
        {
            if (!IsSupportedRevitYear(revitYear))
            {
                throw new ArgumentOutOfRangeException("revitYear");
            }

            if (!IsSupportedRuntimeFamily(runtimeFamily))
            {
                throw new ArgumentException("Invalid runtime family.", "runtimeFamily");
            }

            // GetRuntimeFamily cannot throw here because the year was already checked above.
            if (!string.Equals(GetRuntimeFamily(revitYear), runtimeFamily, StringComparison.Ordinal))
            {
                throw new ArgumentException("The runtime family does not match the Revit year.", "runtimeFamily");
            }
        }
    }
}
