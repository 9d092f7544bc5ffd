/*
 * Allows retaining a review only when all four conditions hold: requested, proofs passed,
 * originals present and view ready.
 */
namespace Zalnetra.InPlaceFamilies {
    public static class ReviewRetentionPolicy {
        public static bool CanRetain(bool explicitlyRequested, bool proofsPassed, bool originalsPresent, bool reviewViewReady) {
            return explicitlyRequested && proofsPassed && originalsPresent && reviewViewReady;
        }
    }
}
