/*
 * Builds the default list of model-check registrations. Each one pairs a factory that creates a
 * check with a predicate that reads that check's on/off flag from CheckOptions.
 */
using System.Collections.Generic;
using Rocks.ArrayFamilyByPath.ModelCheck.Checks;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal static class ModelCheckCatalog
    {
        public static IList<ModelCheckRegistration> CreateDefault()
        {
            // This list order is the order the engine runs the checks in. The engine re-sorts the
            // combined results afterwards, so it does not decide the order of the output.
            return new List<ModelCheckRegistration>
            {
                new ModelCheckRegistration(() => new CoordinateCheck(), options => options.RunCoordinateCheck),
                new ModelCheckRegistration(() => new DimensionCheck(), options => options.RunDimensionCheck),
                new ModelCheckRegistration(() => new TinyElementCheck(), options => options.RunTinyElementCheck),
                new ModelCheckRegistration(() => new OffAxisCheck(), options => options.RunOffAxisCheck),
            };
        }
    }
}
