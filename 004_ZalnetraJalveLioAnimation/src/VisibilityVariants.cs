using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnetra.JalveLio.Animation {
    /// <summary>
    /// Splits a frame's partial opacities into fully shown or hidden images whose weighted sum gives
    /// each element its opacity. The distinct opacities between 0 and 1, sorted, cut [0, 1] into
    /// bands; variant j stands for the band (t[j], t[j+1]] with weight t[j+1] - t[j] and shows every
    /// element whose opacity reaches t[j+1]. An element at opacity 0.25 among others at 0.5 is shown
    /// in the first band only (weight 0.25), one at 0.5 in the first two (0.25 + 0.25), one at 1 in
    /// all. A frame without partial opacity has one variant of weight 1.
    /// </summary>
    internal sealed class VisibilityVariants {
        private readonly Dictionary<string, double> opacities;
        private readonly List<double> bounds;

        internal VisibilityVariants(Scene scene, IEnumerable<ElementState> states) {
            HashSet<string> tracked = new HashSet<string>(scene.Tracks.Select(track => track.UniqueId), StringComparer.Ordinal);
            opacities = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (ElementState state in states) {
                if (!tracked.Contains(state.UniqueId)) {
                    throw new ArgumentException("The state of " + state.UniqueId + " has no track in this scene.");
                }
                opacities[state.UniqueId] = state.Opacity;
            }
            bounds = new List<double> { 0 };
            bounds.AddRange(opacities.Values.Where(value => value > 0 && value < 1).Distinct().OrderBy(value => value));
            bounds.Add(1);
        }

        internal int Count { get { return bounds.Count - 1; } }

        internal double Weight(int variant) {
            CheckVariant(variant);
            return bounds[variant + 1] - bounds[variant];
        }

        internal bool IsVisible(string uniqueId, int variant) {
            CheckVariant(variant);
            return opacities[uniqueId] >= bounds[variant + 1];
        }

        private void CheckVariant(int variant) {
            if (variant < 0 || variant >= Count) {
                throw new ArgumentOutOfRangeException("variant");
            }
        }
    }
}
