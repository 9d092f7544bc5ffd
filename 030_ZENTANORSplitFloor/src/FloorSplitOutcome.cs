/*
 * Plain result record holding the floor count, the number of openings incorporated, and whether
 * the original was kept.
 */
namespace ZENTANOR.SplitFloor
{
    internal sealed class FloorSplitOutcome
    {
        public int FloorCount;
        public int IncorporatedOpenings;
        public bool KeptOriginal;
    }
}
