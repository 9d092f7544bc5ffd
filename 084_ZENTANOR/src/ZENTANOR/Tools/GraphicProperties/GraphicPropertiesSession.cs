namespace ZENTANOR.Tools.GraphicProperties
{
    /// <summary>
    /// What the tool remembers for the Revit session: the load strength chosen on the ribbon (the
    /// platform sets it by reflection from its strength choice; the module carries it as state).
    /// </summary>
    internal static class GraphicPropertiesSession
    {
        /// <summary>Medium, as the ribbon's strength choice starts.</summary>
        public static GraphicLoadStrength Strength { get; set; } = GraphicLoadStrength.Medium;
    }
}
