/*
 * Rollback is required as soon as any failure is Error; an empty sequence requires none.
 */
using System; using System.Collections.Generic;
namespace Zalnetra.DoorWindowSchedules.ViewCreator;
public static class FailurePolicyCore
{
 public static bool MustRollback(IEnumerable<FailureLevel> failures){foreach(FailureLevel current in failures)if(current==FailureLevel.Error)return true;return false;}
}
