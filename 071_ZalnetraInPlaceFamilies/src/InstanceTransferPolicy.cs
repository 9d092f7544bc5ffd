/*
 * Classifies negative parameter ids by fixed lists: a set of type identity ids, two computed
 * measures, and one of those accepted as an exclusion only when read-only.
 */
namespace Zalnetra.InPlaceFamilies
{
    public static class InstanceTransferPolicy
    {
        public static bool IsTypeIdentity(long id)
        {
            return id == -1002052 || id == -1002051 || id == -1002050 || id == -1002000
                || id == -1002001 || id == -1002002;
        }

        public static bool IsComputedMeasure(long id)
        {
            return id == -1012806 || id == -1012805;
        }

        public static bool IsAcceptedAreaExclusion(long id, bool readOnly)
        {
            return id == -1012805 && readOnly;
        }
    }
}
