/*
 * Keeps the last-used CheckOptions for the life of the process, behind a lock. Save stores
 * CloneForSession of its argument and ignores null. Load returns CloneForSession of the stored
 * value, not the field itself.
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
                return lastOptions.CloneForSession();
        }

        public static void Save(CheckOptions options)
        {
            if (options == null)
                return;

            lock (SyncRoot)
                lastOptions = options.CloneForSession();
        }
    }
}
