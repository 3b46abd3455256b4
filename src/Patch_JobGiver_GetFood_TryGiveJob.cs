/*
 * Harmony postfix that turns an ingest job aimed at a Korean food dispenser into the
 * KFD_UseKFoodDispenser job on that same building, leaving all other jobs as they are.
 */
using RimWorld;
using Verse;
using Verse.AI;
using HarmonyLib;
using KFD;

[HarmonyPatch(typeof(JobGiver_GetFood), "TryGiveJob")]
public static class Patch_JobGiver_GetFood_TryGiveJob
{
    public static void Postfix(Pawn pawn, ref Job __result)
    {
        if (__result == null) return;
        if (__result.def != JobDefOf.Ingest) return;

        var building = __result.GetTarget(TargetIndex.A).Thing;
        if (building is not Building_KoreanFoodDispenser kfd) return;

        __result = JobMaker.MakeJob(
            DefDatabase<JobDef>.GetNamed("KFD_UseKFoodDispenser"),
            kfd);
    }
}
