namespace Zalnetra.ContourDimensions {
    /// <summary>
    /// The outcome of one attempt to place a dimension chain: placed and verified, already present
    /// in the view, or refused.
    /// </summary>
    internal enum ChainAttempt {
        Created,
        Duplicate,
        Rejected
    }
}
