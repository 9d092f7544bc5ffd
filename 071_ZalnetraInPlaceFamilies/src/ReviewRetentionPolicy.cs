/*
 * Allows a review to be kept only when it was explicitly requested and all three readiness checks
 * hold.
 */
using Autodesk.Revit.DB;

namespace Zalnetra.InPlaceFamilies
{
  public static class ReviewRetentionPolicy
  {
    public static bool CanRetain(bool explicitlyRequested,bool proofsPassed,bool originalsPresent,bool reviewViewReady)
    {
      return explicitlyRequested&&proofsPassed&&originalsPresent&&reviewViewReady;
    }
  }
}
