/*
 * Pairs a factory that creates a check with a predicate that decides, from the options, whether
 * that check runs. Both delegates are required. The engine calls IsEnabled first and calls Create
 * only when it returns true.
 */
using System;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Services
{
    internal sealed class ModelCheckRegistration
    {
        private readonly Func<IModelCheck> factory;
        private readonly Func<CheckOptions, bool> isEnabled;

        public ModelCheckRegistration(Func<IModelCheck> factory, Func<CheckOptions, bool> isEnabled)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (isEnabled == null)
            {
                throw new ArgumentNullException("isEnabled");
            }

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
