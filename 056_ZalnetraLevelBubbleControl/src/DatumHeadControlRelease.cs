/*
 * Four internal enums list the fixed choices a datum-head command can take: where it applies,
 * which datum kinds, which end, and which action.
 */
namespace Zalnetra.LevelBubbleControl
{
    internal enum HeadScope
    {
        Selection,
        Pick,
        Window,
        ActiveView,
        ChooseViews,
        AllViews,
        PickEnds
    }

    internal enum HeadKind
    {
        Both,
        Levels,
        Grids
    }

    internal enum HeadEnd
    {
        Both,
        Left,
        Right,
        Bottom,
        Top,
        PickedSide
    }

    internal enum HeadAction
    {
        CleanGrids,
        Show,
        Hide,
        Swap
    }
}
