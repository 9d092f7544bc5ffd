namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// Decides per field whether a preset's value is copied onto a target: Low protects existing
    /// target overrides, Medium replaces them with the preset's overrides, High matches the
    /// complete saved source state (original values included).
    /// </summary>
    internal static class GraphicPropertiesMergePolicy
    {
        public static bool ShouldCopy(GraphicLoadStrength strength, bool sourceIsOriginal, bool targetIsOriginal)
        {
            switch (strength)
            {
                case GraphicLoadStrength.High: return true;
                case GraphicLoadStrength.Medium: return !sourceIsOriginal;
                default: return !sourceIsOriginal && targetIsOriginal;
            }
        }
    }
}
