/*
 * Stand-in for the game's things (Verse, RimWorld): cells, stacks, comps, buildings, the nutrient
 * paste dispenser base class, pawns and their trackers. Only the members the mod calls, and the
 * few the host needs to set a map up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 North => new IntVec3(0, 0, 1);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static IntVec3 operator *(IntVec3 a, int i) => new IntVec3(a.x * i, a.y * i, a.z * i);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public int LengthManhattan => Math.Abs(x) + Math.Abs(z);
        public int LengthHorizontalSquared => x * x + z * z;
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x * 397) ^ (z * 7919) ^ y;
        public override string ToString() => $"({x}, {y}, {z})";

        public IntVec3 RotatedBy(Rot4 rot) => rot.AsInt switch
        {
            1 => new IntVec3(z, y, -x),
            2 => new IntVec3(-x, y, -z),
            3 => new IntVec3(-z, y, x),
            _ => this
        };
    }

    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
    }

    public struct Rot4
    {
        public int AsInt;
        public Rot4(int i) { AsInt = i & 3; }
        public static Rot4 North => new Rot4(0);
        public static Rot4 South => new Rot4(2);
        public bool IsHorizontal => AsInt % 2 == 1;
    }

    /// <summary>The cells from min to max, both included.</summary>
    public struct CellRect : IEnumerable<IntVec3>
    {
        public int minX, minZ, maxX, maxZ;

        public IEnumerator<IntVec3> GetEnumerator()
        {
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++) yield return new IntVec3(x, 0, z);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DestroyMode { Vanish, Deconstruct }
    public enum DrawPhase { EnsureInitialized, Draw }
    public enum AltitudeLayer { Floor, Building, Item, Pawn, MetaOverlays }

    public static class GenAdj
    {
        public static CellRect OccupiedRect(this Thing t)
        {
            int sx = t.Rotation.IsHorizontal ? t.def.size.z : t.def.size.x;
            int sz = t.Rotation.IsHorizontal ? t.def.size.x : t.def.size.z;
            var p = t.Position;
            return new CellRect { minX = p.x - (sx - 1) / 2, minZ = p.z - (sz - 1) / 2, maxX = p.x - (sx - 1) / 2 + sx - 1, maxZ = p.z - (sz - 1) / 2 + sz - 1 };
        }

        /// <summary>The cells that touch the thing's footprint on one of its four sides.</summary>
        public static IEnumerable<IntVec3> CellsAdjacentCardinal(Thing t)
        {
            var r = t.OccupiedRect();
            for (int x = r.minX; x <= r.maxX; x++) { yield return new IntVec3(x, 0, r.minZ - 1); yield return new IntVec3(x, 0, r.maxZ + 1); }
            for (int z = r.minZ; z <= r.maxZ; z++) { yield return new IntVec3(r.minX - 1, 0, z); yield return new IntVec3(r.maxX + 1, 0, z); }
        }
    }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (int)layer * 0.5f;
    }

    public static class Vector3Utility
    {
        public static Vector3 RotatedBy(this Vector3 v, Rot4 rot) => rot.AsInt switch
        {
            1 => new Vector3(v.z, v.y, -v.x),
            2 => new Vector3(-v.x, v.y, -v.z),
            3 => new Vector3(-v.z, v.y, v.x),
            _ => v
        };
    }

    public class Thing : IExposable
    {
        private static int nextID = 1;

        public ThingDef def;
        public int thingIDNumber;
        public int stackCount = 1;
        public bool forbidden;
        private IntVec3 positionInt;
        private Rot4 rotationInt;
        private Map mapInt;
        private Faction factionInt;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Rot4 Rotation { get => rotationInt; set => rotationInt = value; }
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed { get; private set; }
        public Faction Faction => factionInt;
        public string Label => stackCount > 1 ? $"{def.label} x{stackCount}" : def.label;
        public IntVec3 InteractionCell => Position + def.interactionCellOffset.RotatedBy(Rotation);
        public virtual Color DrawColor => Color.white;
        public virtual Color DrawColorTwo => Color.white;

        public void SetFaction(Faction f) => factionInt = f;
        internal void AssignID() => thingIDNumber = nextID++;

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.Register(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            mapInt.Deregister(this);
            mapInt = null;
        }

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // Destroying here only despawns and sets the flag; RimWorld's Destroy also handles
            // what the mode leaves behind and logs an error when the thing is already destroyed.
            if (Spawned) DeSpawn(mode);
            Destroyed = true;
        }

        /// <summary>Takes count off this stack as a new unspawned thing; the whole stack leaves the map when count covers it.</summary>
        public Thing SplitOff(int count)
        {
            // A count of zero or less is not checked here and yields a piece with that count;
            // RimWorld throws ArgumentException for it.
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                return this;
            }
            var piece = ThingMaker.MakeThing(def);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }

        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }

        public virtual void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false)
        {
            if (phase != DrawPhase.Draw || def.graphic == null) return;
            Graphics.DrawMesh(MeshPool.GridPlane(def.graphicData.drawSize), drawLoc, Quaternion.identity, def.graphic.MatAt(Rotation), 0);
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref positionInt, "pos");
            int rot = rotationInt.AsInt;
            Scribe_Values.Look(ref rot, "rot");
            rotationInt = new Rot4(rot);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            // Only membership of the player faction survives a save here; RimWorld saves the
            // faction as a reference, so any faction comes back on load.
            bool player = factionInt == Faction.OfPlayer;
            Scribe_Values.Look(ref player, "playerFaction");
            if (Scribe.mode == LoadSaveMode.LoadingVars && player) factionInt = Faction.OfPlayer;
        }

        public override string ToString() => $"{def?.defName}{thingIDNumber}";
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> comps = new List<ThingComp>();

        public void InitializeComps()
        {
            comps = def.comps.Select(p =>
            {
                var c = (ThingComp)Activator.CreateInstance(p.compClass);
                c.parent = this;
                c.props = p;
                return c;
            }).ToList();
        }

        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void ExposeData()
        {
            base.ExposeData();
            // Comps are rebuilt on load but their own data is not saved here; RimWorld's
            // ThingWithComps also has each comp expose its data.
            if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp => (thing as ThingWithComps)?.GetComp<T>();
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            // The stuff argument is ignored here; RimWorld sets it as the new thing's stuff.
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.AssignID();
            (thing as ThingWithComps)?.InitializeComps();
            return thing;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map, Rot4 rot = default, bool respawningAfterLoad = false)
        {
            thing.Position = cell;
            thing.Rotation = rot;
            thing.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        /// <summary>Near places the thing on the closest standable cell that holds no other item.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            IEnumerable<IntVec3> cells = mode == ThingPlaceMode.Direct ? new[] { center } :
                Enumerable.Range(-10, 21).SelectMany(dx => Enumerable.Range(-10, 21).Select(dz => center + new IntVec3(dx, 0, dz)))
                    .OrderBy(c => (c - center).LengthHorizontalSquared);
            foreach (var c in cells)
            {
                // Cells that already hold an item are skipped here, whereas RimWorld's placement
                // can merge the thing into a matching stack on such a cell.
                if (!c.Standable(map) || c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item)) continue;
                GenSpawn.Spawn(thing, c, map);
                return true;
            }
            return false;
        }
    }

    public static class GridsUtility
    {
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;

        /// <summary>In bounds and free of anything a pawn cannot stand on.</summary>
        public static bool Standable(this IntVec3 c, Map map) =>
            c.InBounds(map) && c.GetThingList(map).All(t => t.def.passability == Traversability.Standable);
    }

    public class Building : ThingWithComps { }

    public abstract class Name { public abstract string ToStringShort { get; } }

    public class NameSingle : Name
    {
        private readonly string name;
        public NameSingle(string name) { this.name = name; }
        public override string ToStringShort => name;
    }

    public class ThingOwner<T> : IEnumerable<T> where T : Thing
    {
        private readonly List<T> items = new List<T>();
        /// <summary>How many separate stacks it takes before it refuses more.</summary>
        public int maxStacks = 99999;

        public int Count => items.Count;

        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            // A stack is merged only when all of it fits on one existing stack; RimWorld's
            // ThingOwner also tops up a partial stack and keeps the rest as a new stack.
            var same = canMergeWithExistingStacks ? items.FirstOrDefault(t => t.def == item.def && t.stackCount + item.stackCount <= t.def.stackLimit) : null;
            if (same != null) { same.stackCount += item.stackCount; return true; }
            if (items.Count >= maxStacks) return false;
            items.Add((T)item);
            return true;
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pawn : ThingWithComps
    {
        public Name Name;
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_FoodRestrictionTracker foodRestriction = new Pawn_FoodRestrictionTracker();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_InventoryTracker inventory = new Pawn_InventoryTracker();
        public Pawn_JobTracker jobs;
        public Ideo Ideo { get; set; }
        public Faction HostFaction { get; set; }

        public Pawn() { jobs = new Pawn_JobTracker(this); }

        public RaceProperties RaceProps => def.race;
        public bool IsPrisonerOfColony => HostFaction == Faction.OfPlayer;

        public void Tick() => jobs.JobTrackerTick();
    }

    public class Pawn_InventoryTracker { public ThingOwner<Thing> innerContainer = new ThingOwner<Thing>(); }

    public class Pawn_HealthTracker { public PawnCapacitiesHandler capacities = new PawnCapacitiesHandler(); }

    public class PawnCapacitiesHandler
    {
        public readonly HashSet<PawnCapacityDef> lost = new HashSet<PawnCapacityDef>();
        public bool CapableOf(PawnCapacityDef capacity) => !lost.Contains(capacity);
    }

    public class Faction
    {
        public string name;
        public static readonly Faction OfPlayer = new Faction { name = "Colony" };
    }

    public static class ForbidUtility
    {
        /// <summary>Forbidden things are off limits to the player's pawns only.</summary>
        public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden && pawn.Faction == Faction.OfPlayer;
        public static void SetForbidden(this Thing t, bool value) => t.forbidden = value;
    }

    public static class SocialProperness
    {
        // The stand-in has no rooms, so no place is improper for anyone.
        public static bool IsSociallyProper(this Thing t, Pawn p) => true;
        public static bool IsSociallyProper(this Thing t, Pawn p, bool forPrisoner) => true;
    }
}

namespace RimWorld
{
    public class CompIngredients : ThingComp
    {
        public List<ThingDef> ingredients = new List<ThingDef>();
        public void RegisterIngredient(ThingDef def) { if (!ingredients.Contains(def)) ingredients.Add(def); }
    }

    public class CompPowerTrader : ThingComp
    {
        /// <summary>Set by whoever plays the power net.</summary>
        public bool PowerOn { get; set; }
    }

    public static class HopperUtility
    {
        public static bool IsHopper(this Thing t) => t.def == ThingDefOf.Hopper;
    }

    public class Building_NutrientPasteDispenser : Building
    {
        public CompPowerTrader powerComp;

        public virtual ThingDef DispensableDef => ThingDefOf.MealNutrientPaste;

        public List<IntVec3> AdjCellsCardinalInBounds => GenAdj.CellsAdjacentCardinal(this).Where(c => c.InBounds(Map)).ToList();

        public bool CanDispenseNow => powerComp.PowerOn && HasEnoughFeedstockInHoppers();

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            powerComp = GetComp<CompPowerTrader>();
        }

        /// <summary>True when the food on the hoppers beside it gives at least one dispense's nutrition.</summary>
        public virtual bool HasEnoughFeedstockInHoppers()
        {
            float nutrition = AdjCellsCardinalInBounds
                .Select(c => c.GetThingList(Map))
                .Where(list => list.Any(t => t.IsHopper()))
                .SelectMany(list => list)
                .Where(t => t.def.IsNutritionGivingIngestible)
                .Sum(t => t.def.Nutrition * t.stackCount);
            return nutrition >= def.building.nutritionCostPerDispense - 0.0001f;
        }

        // The stand-in makes no paste of its own; the mod's dispenser overrides this.
        public virtual Thing TryDispenseFood() => null;
    }

    public class Trait
    {
        public TraitDef def;
        public int Degree;
        public Trait(TraitDef def, int degree = 0) { this.def = def; Degree = degree; }
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
        public Trait GetTrait(TraitDef def) => allTraits.FirstOrDefault(t => t.def == def);
        public void GainTrait(Trait trait) => allTraits.Add(trait);
    }

    public class Pawn_StoryTracker { public TraitSet traits = new TraitSet(); }

    public class FoodPolicy
    {
        public string label;
        public ThingFilter filter = new ThingFilter();
    }

    public class Pawn_FoodRestrictionTracker { public FoodPolicy CurrentFoodPolicy; }

    public class Precept { public PreceptDef def; }

    public class Ideo
    {
        public string name;
        public List<Precept> precepts = new List<Precept>();
        public bool HasPrecept(PreceptDef def) => def != null && precepts.Any(p => p.def == def);
    }

    public static class ModsConfig { public static bool IdeologyActive { get; set; } }
}
