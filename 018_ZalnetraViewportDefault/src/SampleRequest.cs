namespace Zalnetra.ViewportDefault
{
    /// <summary>
    /// How the dialog asks for a sample viewport. The numbers are persisted in the settings file
    /// (0 to 2), so they stay fixed.
    /// </summary>
    internal enum SampleRequest
    {
        None = 0,
        Selection = 1,
        Pick = 2
    }
}
