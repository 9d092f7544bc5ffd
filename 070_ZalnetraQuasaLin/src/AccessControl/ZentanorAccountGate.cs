using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.AccessControl
{
    /// <summary>
    /// The account gate every ZENTANOR tool passes before it runs. A tool the saved, verified
    /// permission allows runs at once; otherwise the account dialog opens for that tool and the tool
    /// runs only if the dialog closes with the tool allowed.
    /// </summary>
    public static class ZentanorAccountGate
    {
        private static readonly object Sync = new object();
        private static NativeAccessClient client;

        /// <summary>
        /// The one account client of the session, trusting only the pinned access key. Tests hand in
        /// a client whose transport answers from the service stand-in.
        /// </summary>
        internal static NativeAccessClient Client
        {
            get
            {
                lock (Sync)
                {
                    return client ?? (client = new NativeAccessClient(ZentanorGeneratedAccessTrust.KeyId,
                        new RSAParameters { Modulus = Convert.FromBase64String(ZentanorGeneratedAccessTrust.Modulus), Exponent = Convert.FromBase64String(ZentanorGeneratedAccessTrust.Exponent) },
                        state => new WindowsToolAccessCacheStore(state)));
                }
            }
            set { lock (Sync) client = value; }
        }

        public static bool Authorize(string toolId)
        {
            if (Client.AllowsLocally(toolId)) return true;
            using (ZentanorAccountForm form = new ZentanorAccountForm(toolId)) return form.ShowDialog() == DialogResult.OK;
        }
    }
}
