/*
 * Shared access-control contracts and constants: a read-only view and a changing view of the
 * cached tool-access state, a key identifier with modulus and exponent strings held as
 * compile-time constants, and enums naming online-check outcomes and native access operations.
 */
#region Namespaces
using System;
using System.Diagnostics.Eventing;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Zalnetra.QuasaLin.ModuleHost.Migration;
#endregion

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// Offers only a read of the state, with no way to change it.
    /// </summary>
    internal interface IToolAccessCacheSnapshotStore
    {
        ToolAccessCacheState ReadSnapshot();
    }

    public interface IToolAccessCacheStore
    {
        /// <summary>
        /// The mutation maps the current state to a replacement, so a change is passed in as a
        /// function rather than as a separate read and write.
        /// </summary>
        void Transact(Func<ToolAccessCacheState, ToolAccessCacheState> mutation);
    }

    /// <summary>
    /// The values are const, so they are fixed at build time and a different key means a rebuild.
    /// </summary>
    internal static class ZentanorGeneratedAccessTrust
    {
        internal const string KeyId = "zentanor_review_44a26008e8374af68a5711620b493f17";
        internal const string Modulus = "nJ8E6+1Eb4wKhZNMrrCwNm6TOq5LrTlQqF226qgcgIXg9TbwvC7RRWgNLvA09A6OYMsKOheHMy5T8SG9B9k7j0tHD/OlZp0Q0s5Lx0VHPflljeOlPC3kh/GlL9CVbc9jVyC6Oa1rzSp/zKWre5PSCaWUspN23rgS54sv8ur2GA8BZ1rUq3y3OJ5dAEMyfu+2P9Y4jRtJrIBrSrgsw0xdvg9mRumDw8YSIKxGPbu6w0HRLgjsmUTeRKaPqobYbb0AsMVQvT12M5NfD4oqw06zEEA8echjiDqKn8n7Jfz/z0WLsuLRI34/s6WycaGHoJdUgtupDiSD+/2fafz7sZMpKH4S6dsZVTYclPnTkAgFhFfwbvZLJJBGevmbDMBXKyO6ZP03bqr96fzQxdfAPmnYij7EltuUeKHCwLd/eYDhunBboHlHiBI4JEc6UoUtWVxpfsrZJTz5hz1MJUssDirlf5Je4n/Mydvu5hA1Ttxa+UCQk0bgVcLfEfWZ1jqkH7bt";
        internal const string Exponent = "AQAB";
    }

    public enum ToolOnlineOutcome { Success, Denied, Unreachable, InvalidResponse, AuthenticationRequired }
    public enum NativeAccessOperation
    {
        StartLink, PollLink, DeviceChallenge, EnrollDevice, Lease, Logout,
        RenewSession, Status, Profile, RequestEmailCode, VerifyEmailCode,
        PasswordSignIn, UpdatePolicy, ReleasePolicy, UpdateReport
    }
}
