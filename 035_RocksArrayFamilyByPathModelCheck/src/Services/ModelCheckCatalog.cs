/*
 * Builds the default set of checks the engine knows: coordinate, dimension, tiny-element and
 * off-axis. Each entry pairs a factory that makes a fresh check with the options flag that enables
 * it, so a disabled check is never constructed.
 */
using System.Collections.Generic;
using Rocks.ArrayFamilyByPath.ModelCheck.Checks;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class ModelCheckCatalog
    {
        public static IList<ModelCheckRegistration> CreateDefault()
        {
            // This list order is the order checks run in, but the engine re-sorts their results
            // afterwards.
            return new List<ModelCheckRegistration>
            {
                new ModelCheckRegistration(
                    () => new CoordinateCheck(),
                    options => options.RunCoordinateCheck),
                new ModelCheckRegistration(
                    () => new DimensionCheck(),
                    options => options.RunDimensionCheck),
                new ModelCheckRegistration(
                    () => new TinyElementCheck(),
                    options => options.RunTinyElementCheck),
                new ModelCheckRegistration(
                    () => new OffAxisCheck(),
                    options => options.RunOffAxisCheck),
            };
        }
    }
}
