/*
 * Runs every enabled registered check against one context and merges their results into one sorted
 * list. A check that throws becomes a failure result, so the remaining checks still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal sealed class ModelCheckEngine
    {
        private readonly IList<ModelCheckRegistration> registrations;

        /// <summary>
        /// Uses the default catalog. The internal constructor lets a caller supply a different set
        /// of registrations.
        /// </summary>
        public ModelCheckEngine()
            : this(ModelCheckCatalog.CreateDefault())
        {
        }

        internal ModelCheckEngine(IList<ModelCheckRegistration> registrations)
        {
            if (registrations == null)
            {
                throw new ArgumentNullException("registrations");
            }

            this.registrations = registrations;
        }

        public IReadOnlyList<CheckResult> Run(CheckContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            var results = new List<CheckResult>();
            foreach (ModelCheckRegistration registration in registrations)
            {
                if (!registration.IsEnabled(context.Options))
                {
                    continue;
                }

                // A new check instance is created on each run, so checks carry no state from one
                // run to the next.
                IModelCheck check = registration.Create();
                try
                {
                    IEnumerable<CheckResult> checkResults = check.Run(context);
                    if (checkResults != null)
                    {
                        // A null result sequence is skipped, and null entries are dropped.
                        results.AddRange(checkResults.Where(result => result != null));
                    }
                }
                catch (Exception ex)
                {
                    results.Add(CheckResult.ForCheckFailure(check, ex));
                }
            }

            // Sorts by highest severity first, then by check name, then by element id value. For
            // example, two equal-severity results from one check appear in ascending element id
            // order.
            return results
                .OrderByDescending(result => result.Severity)
                .ThenBy(result => result.CheckName)
                .ThenBy(result => result.ElementIdValue)
                .ToList();
        }
    }
}
