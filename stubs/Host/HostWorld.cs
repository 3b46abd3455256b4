/*
 * Stand-in for the game: the host's part of setting up a run. It loads the game's defs and the mod
 * folder as the game does, constructs the mod, and builds a small map with the dispenser, its
 * hoppers and colonists, then runs a pawn's job tick by tick.
 */
using System;
using System.IO;
using System.Linq;
using KFD;
using RimWorld;
using Verse;
using Verse.AI;

namespace KFD.Host
{
    public static class HostWorld
    {
        public static readonly IntVec3 DispenserCell = new IntVec3(10, 0, 10);

        private static bool loaded;

        /// <summary>Loads stubs/Core (the game's defs) and the mod folder once, and constructs KFDMod.</summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            string root = LoadedModManager.FindModRoot(AppContext.BaseDirectory);
            LoadedModManager.LoadAllActiveMods(Path.Combine(root, "stubs", "Core"), root, typeof(KFDMod).Assembly);
            ModsConfig.IdeologyActive = true;
        }

        public static Map NewMap()
        {
            var map = new Map(new IntVec3(25, 1, 25));
            Find.CurrentMap = map;
            return map;
        }

        public static Thing Spawn(Map map, string defName, IntVec3 cell, int count = 1)
        {
            var thing = ThingMaker.MakeThing(ThingDef.Named(defName));
            thing.stackCount = count;
            thing.SetFaction(Faction.OfPlayer);
            return GenSpawn.Spawn(thing, cell, map);
        }

        /// <summary>A dispenser with the given power, and a hopper on each of its side cells but the interaction cell.</summary>
        public static Building_KoreanFoodDispenser SpawnDispenser(Map map, bool powered = true)
        {
            var dispenser = (Building_KoreanFoodDispenser)Spawn(map, "KFD_KoreanFoodDispenser", DispenserCell);
            dispenser.GetComp<CompPowerTrader>().PowerOn = powered;
            foreach (var cell in GenAdj.CellsAdjacentCardinal(dispenser).Where(c => c != dispenser.InteractionCell))
                Spawn(map, "Hopper", cell);
            return dispenser;
        }

        /// <summary>Puts a stack on the first hopper that holds no food yet.</summary>
        public static Thing Stock(Building_KoreanFoodDispenser dispenser, string defName, int count)
        {
            var cell = dispenser.AdjCellsCardinalInBounds.First(c =>
                c.GetThingList(dispenser.Map).Any(t => t.IsHopper()) &&
                !c.GetThingList(dispenser.Map).Any(t => t.def.category == ThingCategory.Item));
            return Spawn(dispenser.Map, defName, cell, count);
        }

        /// <summary>Stocks the hoppers from Def=count entries, as given on the command line.</summary>
        public static void Stock(Building_KoreanFoodDispenser dispenser, params string[] stock)
        {
            foreach (var entry in stock)
            {
                var parts = entry.Split('=');
                Stock(dispenser, parts[0], int.Parse(parts[1]));
            }
        }

        public static Pawn Colonist(Map map, string name, IntVec3 cell, string trait = null, int degree = 0, params string[] precepts)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(ThingDef.Named("Human"));
            pawn.Name = new NameSingle(name);
            pawn.SetFaction(Faction.OfPlayer);
            if (trait != null) pawn.story.traits.GainTrait(new Trait(DefDatabase<TraitDef>.GetNamed(trait), degree));
            if (precepts.Length > 0)
                pawn.Ideo = new Ideo { name = string.Join("/", precepts), precepts = precepts.Select(p => new Precept { def = DefDatabase<PreceptDef>.GetNamed(p) }).ToList() };
            return (Pawn)GenSpawn.Spawn(pawn, cell, map);
        }

        /// <summary>The food job the game's food job giver hands the pawn, or null.</summary>
        public static Job FoodJob(Pawn pawn) => new JobGiver_GetFood().TryIssueJobPackage(pawn).Job;

        /// <summary>Starts the job and ticks the game until it ends; returns how it ended.</summary>
        public static JobCondition RunJob(Pawn pawn, Job job)
        {
            pawn.jobs.StartJob(job);
            for (int i = 0; i < 2000 && pawn.jobs.curJob != null; i++) Find.TickManager.DoSingleTick();
            return pawn.jobs.curJob != null ? JobCondition.Ongoing : pawn.jobs.lastJobEndCondition;
        }
    }
}
