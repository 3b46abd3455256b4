/*
 * Stand-in for the game's jobs (Verse.AI, RimWorld): jobs, the job queue, and a job driver that
 * runs its toils in order when the pawn ticks: init actions, tick actions, Delay toils counting
 * down, and the driver's and the toil's fail and end conditions checked before each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace Verse.AI
{
    public enum TargetIndex { None, A, B, C }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, Errored }
    public enum ToilCompleteMode { Undefined, Instant, Delay, Never }
    public enum JobTag { Misc }

    public struct LocalTargetInfo
    {
        public readonly Thing Thing;
        private readonly IntVec3 cell;
        public LocalTargetInfo(Thing thing) { Thing = thing; cell = default; }
        public LocalTargetInfo(IntVec3 cell) { Thing = null; this.cell = cell; }
        public bool HasThing => Thing != null;
        public IntVec3 Cell => Thing?.Position ?? cell;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
        public int count = -1;

        /// <summary>
        /// Only target A is kept: B and C give an empty target here, while the game's Job holds all
        /// three.
        /// </summary>
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind == TargetIndex.A ? targetA : default;

        public JobDriver MakeDriver(Pawn pawn)
        {
            var driver = (JobDriver)Activator.CreateInstance(def.driverClass);
            driver.pawn = pawn;
            driver.job = this;
            return driver;
        }

        public override string ToString() => $"{def.defName} ({targetA.Thing?.ToString() ?? targetA.Cell.ToString()}{(count > 0 ? $" x{count}" : "")})";
    }

    public static class JobMaker
    {
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
    }

    public class JobQueue
    {
        private readonly List<Job> jobs = new List<Job>();
        public int Count => jobs.Count;
        public Job this[int i] => jobs[i];
        /// <summary>
        /// The tag is dropped; the game stores it with the queued job.
        /// </summary>
        public void EnqueueFirst(Job j, JobTag? tag = null) => jobs.Insert(0, j);
    }

    public interface IJobEndable
    {
        Pawn GetActor();
        void AddEndCondition(Func<JobCondition> newEndCondition);
    }

    public class Toil : IJobEndable
    {
        public string debugName;
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public readonly List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();

        public Pawn GetActor() => actor;
        public void AddEndCondition(Func<JobCondition> c) => endConditions.Add(c);
    }

    public abstract class JobDriver : IJobEndable
    {
        public Pawn pawn;
        public Job job;
        public bool ended;
        private readonly List<Func<JobCondition>> globalEndConditions = new List<Func<JobCondition>>();
        private List<Toil> toils;
        private int curToilIndex = -1;
        private int ticksLeftThisToil;

        public Toil CurToil => toils != null && curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;

        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;
        protected abstract IEnumerable<Toil> MakeNewToils();

        public Pawn GetActor() => pawn;
        public void AddEndCondition(Func<JobCondition> c) => globalEndConditions.Add(c);

        public void EndJobWith(JobCondition condition)
        {
            if (!ended) pawn.jobs.EndCurrentJob(condition);
        }

        public void SetupToils()
        {
            toils = MakeNewToils().ToList();
            foreach (var t in toils) t.actor = pawn;
        }

        public void ReadyForNextToil()
        {
            curToilIndex++;
            if (curToilIndex >= toils.Count) { EndJobWith(JobCondition.Succeeded); return; }
            if (CheckEndConditions()) return;
            CurToil.initAction?.Invoke();
            if (ended) return;
            if (CurToil.defaultCompleteMode == ToilCompleteMode.Instant) ReadyForNextToil();
            else ticksLeftThisToil = CurToil.defaultDuration;
        }

        public void DriverTick()
        {
            if (ended || CheckEndConditions()) return;
            CurToil.tickAction?.Invoke();
            if (ended) return;
            if (CurToil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
        }

        private bool CheckEndConditions()
        {
            foreach (var c in globalEndConditions.Concat(CurToil.endConditions))
            {
                var result = c();
                if (result != JobCondition.Ongoing) { EndJobWith(result); return true; }
            }
            return false;
        }
    }

    public class Pawn_JobTracker
    {
        private readonly Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public JobCondition lastJobEndCondition;
        public readonly JobQueue jobQueue = new JobQueue();

        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>Makes the job's driver, takes its reservations and starts its first toil.</summary>
        public void StartJob(Job job)
        {
            curJob = job;
            curDriver = job.MakeDriver(pawn);
            if (!curDriver.TryMakePreToilReservations(false)) { EndCurrentJob(JobCondition.Incompletable); return; }
            curDriver.SetupToils();
            curDriver.ReadyForNextToil();
        }

        public void JobTrackerTick() => curDriver?.DriverTick();

        /// <summary>
        /// The pawn stays idle after this; the game's tracker goes on to the next queued job or
        /// asks for a new one.
        /// </summary>
        public void EndCurrentJob(JobCondition condition)
        {
            if (curDriver != null) curDriver.ended = true;
            lastJobEndCondition = condition;
            pawn.Map?.reservationManager.ReleaseAllClaimedBy(pawn);
            curJob = null;
            curDriver = null;
        }
    }

    public static class ToilFailConditions
    {
        public static T FailOn<T>(this T f, Func<bool> condition) where T : IJobEndable
        {
            f.AddEndCondition(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);
            return f;
        }

        /// <summary>Fails when the target is gone, off the map, or forbidden to the actor.</summary>
        public static T FailOnDespawnedNullOrForbidden<T>(this T f, TargetIndex ind) where T : IJobEndable =>
            f.FailOn(() =>
            {
                // The game's check also fails when the target is on another map than the actor.
                var t = f.GetActor().jobs.curJob?.GetTarget(ind).Thing;
                return t == null || !t.Spawned || t.IsForbidden(f.GetActor());
            });
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName) => new Toil { debugName = debugName };
    }

    public static class Toils_Goto
    {
        /// <summary>Moves the actor to the end cell of a reachable path at once; no path makes the job incompletable.</summary>
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            // The game's toil paths the pawn over many ticks and ends on arrival; this one moves
            // it in one step as an instant toil.
            var toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () =>
            {
                var actor = toil.actor;
                var end = actor.Map.reachability.EndCell(actor.Position, actor.jobs.curJob.GetTarget(ind), peMode);
                if (end == null) actor.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
                else actor.Position = end.Value;
            };
            return toil;
        }
    }

    public static class Toils_General
    {
        /// <summary>
        /// face is ignored; the game's waiting pawn keeps turning toward that target.
        /// </summary>
        public static Toil Wait(int ticks, TargetIndex face = TargetIndex.None) =>
            new Toil { debugName = "Wait", defaultCompleteMode = ToilCompleteMode.Delay, defaultDuration = ticks };
    }

    public static class ToilEffects
    {
        // A progress bar is drawn only; the stand-in draws nothing.
        public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind) => toil;
    }

    public abstract class ThinkNode_JobGiver
    {
        protected abstract Job TryGiveJob(Pawn pawn);
        public ThinkResult TryIssueJobPackage(Pawn pawn) => new ThinkResult(TryGiveJob(pawn));
    }

    public struct ThinkResult
    {
        public readonly Job Job;
        public ThinkResult(Job job) { Job = job; }
    }
}

namespace RimWorld
{
    using Verse.AI;

    public class JobGiver_GetFood : ThinkNode_JobGiver
    {
        /// <summary>An Ingest job on the best food source on the pawn's map, or null when there is none.</summary>
        protected override Job TryGiveJob(Pawn pawn)
        {
            // Hunger is not checked here, so a pawn that is not hungry still gets a job; the
            // game's giver gives none then.
            var food = FoodUtility.BestFoodSourceOnMap(pawn, pawn, false, out var foodDef);
            if (food == null) return null;
            var job = JobMaker.MakeJob(JobDefOf.Ingest, food);
            // Fixed at one; the game sizes the count by the nutrition the pawn wants.
            job.count = 1;
            return job;
        }
    }
}
