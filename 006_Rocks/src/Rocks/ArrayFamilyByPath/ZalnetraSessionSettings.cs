/*
 * Keeps the array options for the current session and copies them field by field, so a saved
 * snapshot is unaffected by later edits to the instance it came from.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraSessionSettings
    {
        /// <summary>
        /// Read by ZentanorToolStateCodec.Export and replaced by Import; null means no options are
        /// saved.
        /// </summary>
        public static ArrayOptions LastArrayOptions { get; set; }

        public static ArrayOptions Clone(ArrayOptions options)
        {
            // A null input yields null, matching an unset LastArrayOptions. All eight members are
            // copied, and a member added to ArrayOptions must be added here and in the codec.
            if (options == null) return null;
            return new ArrayOptions
            {
                Method = options.Method,
                Count = options.Count,
                DistanceMillimeters = options.DistanceMillimeters,
                RotationDegrees = options.RotationDegrees,
                RemoveFirst = options.RemoveFirst,
                RemoveLast = options.RemoveLast,
                AlignToPath = options.AlignToPath,
                CopyInstanceParameters = options.CopyInstanceParameters
            };
        }
    }
}
