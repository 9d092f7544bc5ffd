namespace Zalnetra.LeaderSpacing
{
    /// <summary>
    /// How the spacing window asks for the next selection. Close, the default, is what the window
    /// leaves when it closes without a selection button.
    /// </summary>
    internal enum SelectionRequest
    {
        Close,
        Current,
        Pick,
        Rectangle,
        AllInView
    }
}
