/*
 * Holds the enum choosing native-only, default one-time or explicit-override migration selection.
 */
#region Namespaces
using Zalnetra.QuasaLin.Modules;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Security.RightsManagement;
#endregion

namespace Zalnetra.QuasaLin.ModuleHost.Migration
{
    public enum ZentanorMigrationSelector { NativeOnly, DefaultOneTime, ExplicitOverride }
}
