/*
 * Holds the options last used in this session, starting from the defaults, behind a lock. Load and
 * Save both go through CloneForSession instead of handing out the stored instance. Saving null
 * keeps the previous options.
 */
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class ModelCheckSessionSettings
    {
        private static readonly object SyncRoot = new object();
        private static CheckOptions lastOptions = CheckOptions.CreateDefault();

        public static CheckOptions Load()
        {
            lock (SyncRoot)
            {
                return lastOptions.CloneForSession();
            }
        }

        public static void Save(CheckOptions options)
        {
            if (options == null)
            {
                return;
            }

            lock (SyncRoot)
            {
                lastOptions = options.CloneForSession();
            }
        }
    }
}
