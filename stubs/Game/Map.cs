/*
 * Stand-in for the game's map and world state (Verse, RimWorld): the thing grid, roofs,
 * reachability by breadth-first search over passable cells, reservations, and Find's singletons.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    public class Map
    {
        public readonly IntVec3 Size;
        public readonly ThingGrid thingGrid = new ThingGrid();
        public readonly ListerThings listerThings = new ListerThings();
        public readonly MapPawns mapPawns;
        public RoofGrid roofGrid = new RoofGrid();
        public readonly Reachability reachability;
        public readonly ReservationManager reservationManager = new ReservationManager();

        public Map(IntVec3 size)
        {
            Size = size;
            mapPawns = new MapPawns(this);
            reachability = new Reachability(this);
        }

        internal void Register(Thing t)
        {
            listerThings.AllThings.Add(t);
            foreach (var c in t.OccupiedRect()) thingGrid.ThingsListAt(c).Add(t);
        }

        internal void Deregister(Thing t)
        {
            listerThings.AllThings.Remove(t);
            foreach (var c in t.OccupiedRect()) thingGrid.ThingsListAt(c).Remove(t);
        }
    }

    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();

        public List<Thing> ThingsListAt(IntVec3 c)
        {
            if (!cells.TryGetValue(c, out var list)) cells[c] = list = new List<Thing>();
            return list;
        }
    }

    public class ListerThings { public readonly List<Thing> AllThings = new List<Thing>(); }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }

        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();

        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned
            .Where(p => p.Faction == Faction.OfPlayer && p.HostFaction == null && p.RaceProps.Humanlike).ToList();
    }

    public class RoofGrid : IExposable
    {
        private Dictionary<IntVec3, RoofDef> roofs = new Dictionary<IntVec3, RoofDef>();

        public RoofDef RoofAt(IntVec3 c) => roofs.TryGetValue(c, out var r) ? r : null;

        public void SetRoof(IntVec3 c, RoofDef def)
        {
            if (def == null) roofs.Remove(c); else roofs[c] = def;
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref roofs, "roofs", LookMode.Value, LookMode.Def);
            roofs ??= new Dictionary<IntVec3, RoofDef>();
        }
    }

    public struct TargetInfo
    {
        public readonly Thing Thing;
        public readonly IntVec3 Cell;
        public readonly Map Map;
        public TargetInfo(IntVec3 cell, Map map) { Thing = null; Cell = cell; Map = map; }
        public TargetInfo(Thing thing) { Thing = thing; Cell = thing.Position; Map = thing.Map; }
    }

    public struct ThingRequest
    {
        public ThingDef singleDef;
        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { singleDef = def };
    }

    public static class GenClosest
    {
        /// <summary>The nearest spawned thing of the request's def within maxDistance that the pawn can reach and validator accepts.</summary>
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode,
            TraverseParms traverseParams, float maxDistance = 9999f, System.Predicate<Thing> validator = null)
        {
            return map.listerThings.AllThings
                .Where(t => t.def == thingReq.singleDef && (t.Position - root).LengthHorizontalSquared <= maxDistance * maxDistance)
                .OrderBy(t => (t.Position - root).LengthHorizontalSquared)
                .FirstOrDefault(t => map.reachability.CanReach(root, t, peMode, traverseParams) && (validator == null || validator(t)));
        }
    }

    public static class Prefs { public static bool DevMode { get; set; } }

    public class TickManager
    {
        public int TicksGame { get; private set; }

        /// <summary>Advances the game one tick and ticks the current map's pawns.</summary>
        public void DoSingleTick()
        {
            TicksGame++;
            // Only the current map's spawned pawns are ticked here; RimWorld's tick also advances
            // every map and the other things that tick.
            foreach (var p in Find.CurrentMap?.mapPawns.AllPawnsSpawned ?? new List<Pawn>()) p.Tick();
        }
    }

    public class Selector { public Thing SingleSelectedThing; }

    public static class Find
    {
        public static Map CurrentMap { get; set; }
        public static WindowStack WindowStack { get; set; } = new WindowStack();
        public static TickManager TickManager { get; } = new TickManager();
        public static ResearchManager ResearchManager { get; } = new ResearchManager();
        public static Selector Selector { get; } = new Selector();
    }
}

namespace RimWorld
{
    public class ResearchManager
    {
        private readonly Dictionary<ResearchProjectDef, float> progress = new Dictionary<ResearchProjectDef, float>();
        public float GetProgress(ResearchProjectDef proj) => progress.TryGetValue(proj, out var p) ? p : 0f;
        public void FinishProject(ResearchProjectDef proj) => progress[proj] = proj.baseCost;
    }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, InteractionCell }

    public struct TraverseParms
    {
        public Pawn pawn;
        public static TraverseParms For(Pawn pawn) => new TraverseParms { pawn = pawn };
    }

    public class Reachability
    {
        private readonly Map map;
        public Reachability(Map map) { this.map = map; }

        /// <summary>
        /// traverseParams is ignored here, and only things whose passability is Impassable block a
        /// cell; in RimWorld the pawn and mode it carries also decide things such as which doors
        /// may be passed.
        /// </summary>
        public bool CanReach(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode, TraverseParms traverseParams) =>
            EndCell(start, dest, peMode) != null;

        public bool CanReachNonLocal(IntVec3 start, TargetInfo dest, PathEndMode peMode, TraverseParms traverseParams) =>
            dest.Map == map && CanReach(start, dest.Thing != null ? (LocalTargetInfo)dest.Thing : dest.Cell, peMode, traverseParams);

        /// <summary>The first cell that ends the path to dest in the given mode, by breadth-first search; null when none is reachable.</summary>
        public IntVec3? EndCell(IntVec3 start, LocalTargetInfo dest, PathEndMode peMode)
        {
            var ends = new HashSet<IntVec3>();
            if (peMode == PathEndMode.InteractionCell && dest.HasThing) ends.Add(dest.Thing.InteractionCell);
            else if (peMode == PathEndMode.Touch)
            {
                var cells = dest.HasThing ? dest.Thing.OccupiedRect().ToList() : new List<IntVec3> { dest.Cell };
                foreach (var c in cells)
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dz = -1; dz <= 1; dz++) ends.Add(c + new IntVec3(dx, 0, dz));
            }
            else ends.Add(dest.Cell);

            var seen = new HashSet<IntVec3> { start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                var c = open.Dequeue();
                if (ends.Contains(c)) return c;
                foreach (var d in new[] { new IntVec3(1, 0, 0), new IntVec3(-1, 0, 0), new IntVec3(0, 0, 1), new IntVec3(0, 0, -1) })
                {
                    var n = c + d;
                    if (n.InBounds(map) && seen.Add(n) && n.GetThingList(map).All(t => t.def.passability != Traversability.Impassable))
                        open.Enqueue(n);
                }
            }
            return null;
        }
    }

    public class ReservationManager
    {
        private readonly Dictionary<Thing, Pawn> claims = new Dictionary<Thing, Pawn>();

        /// <summary>
        /// The job is ignored here and each thing holds a single claimant; RimWorld's reservations
        /// keep the job and can admit several pawns up to a maximum.
        /// </summary>
        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target)
        {
            if (!target.HasThing) return true;
            if (claims.TryGetValue(target.Thing, out var other) && other != claimant) return false;
            claims[target.Thing] = claimant;
            return true;
        }

        public void ReleaseAllClaimedBy(Pawn claimant)
        {
            foreach (var t in claims.Where(kv => kv.Value == claimant).Select(kv => kv.Key).ToList()) claims.Remove(t);
        }
    }

    public static class ReservationUtility
    {
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, bool errorOnFailed = true)
        {
            bool ok = p.Map.reservationManager.Reserve(p, job, target);
            if (!ok && errorOnFailed) Log.Error($"{p} could not reserve {target.Thing}");
            return ok;
        }
    }
}
