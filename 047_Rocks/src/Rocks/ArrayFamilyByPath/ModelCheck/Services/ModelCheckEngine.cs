/*
 * Runs the registered checks against one CheckContext and merges their findings into a single
 * sorted list. For each registration, the engine asks whether the context's options enable it,
 * builds the check through the registration's factory and collects that check's results.
 * ModelCheckRegistration only wraps those two delegates, so the engine never refers to concrete
 * check types.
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

        public ModelCheckEngine()
            : this(ModelCheckCatalog.CreateDefault())
        {
        }

        /// <summary>
        /// The list is stored as given, not copied, so changes the caller makes to it later appear
        /// in the next Run.
        /// </summary>
        internal ModelCheckEngine(IList<ModelCheckRegistration> registrations)
        {
            if (registrations == null) throw new ArgumentNullException("registrations");
            this.registrations = registrations;
        }

        public IReadOnlyList<CheckResult> Run(CheckContext context)
        {
            if (context == null) throw new ArgumentNullException("context");

            var results = new List<CheckResult>();
            foreach (var registration in registrations)
            {
                if (!registration.IsEnabled(context.Options))
                    continue;

                // The check is created before the try. An exception from a factory therefore
                // leaves Run instead of becoming a failure result.
                var check = registration.Create();
                try
                {
                    var forwardedResults = check.Run(context);
                    if (forwardedResults != null)
                        results.AddRange(forwardedResults.Where(result => result != null));
                }
                catch (Exception exception)
                {
                    // A check that throws adds one failure result in place of its findings, and
                    // the remaining registrations still run.
                    results.Add(CheckResult.ForCheckFailure(check, exception));
                }
            }

            // Results are sorted by descending Severity, then by CheckName, then by
            // ElementIdValue. For example, two results with equal Severity from the same check
            // appear in ascending element id value.
            return results
                .OrderByDescending(result => result.Severity)
                .ThenBy(result => result.CheckName)
                .ThenBy(result => result.ElementIdValue)
                .ToList();
        }
    }

    internal sealed class ModelCheckRegistration
    {
        private readonly Func<IModelCheck> factory;
        private readonly Func<CheckOptions, bool> isEnabled;

        public ModelCheckRegistration(Func<IModelCheck> factory, Func<CheckOptions, bool> isEnabled)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            if (isEnabled == null) throw new ArgumentNullException("isEnabled");

            this.factory = factory;
            this.isEnabled = isEnabled;
        }

        public bool IsEnabled(CheckOptions options)
        {
            return isEnabled(options);
        }

        public IModelCheck Create()
        {
            return factory();
        }
    }
}
