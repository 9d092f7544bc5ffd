namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Where placed elements are looked for; optional cleanup always covers the entire model.
    /// </summary>
    internal enum MassiveDeleteScope
    {
        EntireModel = 0,
        ActiveView = 1,
        CurrentSelection = 2
    }
}
