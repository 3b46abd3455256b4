/*
 * Reserves a dispenser, walks the pawn to its interaction cell and waits while a progress bar
 * fills. It then takes a meal from the dispenser. The meal goes into the pawn's inventory, with an
 * Ingest job queued to run next; if inventory refuses it, the meal is dropped nearby.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace KFD;

public class KFD_JobDriver_UseKFoodDispenser : JobDriver
{
    private const TargetIndex DispenserInd = TargetIndex.A;
    /// <summary>
    /// Length of the wait toil in ticks, over which the progress bar fills.
    /// </summary>
    private const int WaitTicks = 270;

    private Building_KoreanFoodDispenser Dispenser =>
        (Building_KoreanFoodDispenser)job.GetTarget(DispenserInd).Thing;

    public override bool TryMakePreToilReservations(bool errorOnFailed) =>
        pawn.Reserve(Dispenser, job, errorOnFailed: errorOnFailed);

    protected override IEnumerable<Toil> MakeNewToils()
    {
        this.FailOnDespawnedNullOrForbidden(DispenserInd);
        // Job-wide fail conditions are checked during every toil, so losing dispensing ability at
        // any stage ends the job.
        this.FailOn(() => !Dispenser.CanDispenseNow);

        yield return Toils_Goto.GotoThing(DispenserInd, PathEndMode.InteractionCell);

        var wait = Toils_General.Wait(WaitTicks, DispenserInd)
            .FailOnDespawnedNullOrForbidden(DispenserInd)
            .FailOn(() => !Dispenser.CanDispenseNow)
            .WithProgressBarToilDelay(DispenserInd);
        yield return wait;

        var dispense = ToilMaker.MakeToil("KFD_Dispense");
        dispense.initAction = delegate
        {
            Thing meal = Dispenser.TryDispenseFoodFor(pawn);
            if (meal == null)
            {
                // No meal came out, so the job cannot finish.
                EndJobWith(JobCondition.Incompletable);
                return;
            }

            if (!pawn.inventory.innerContainer.TryAdd(meal, canMergeWithExistingStacks: true))
            {
                GenPlace.TryPlaceThing(meal, pawn.Position, pawn.Map, ThingPlaceMode.Near);
                EndJobWith(JobCondition.Succeeded);
                return;
            }

            // Queue an Ingest job so the pawn eats the meal from its inventory.
            var ingest = JobMaker.MakeJob(JobDefOf.Ingest, meal);
            ingest.count = meal.stackCount;
            pawn.jobs.jobQueue.EnqueueFirst(ingest, JobTag.Misc);
        };
        // Instant mode ends this final toil right after initAction, letting the queued Ingest job
        // start.
        dispense.defaultCompleteMode = ToilCompleteMode.Instant;
        yield return dispense;
    }
}
