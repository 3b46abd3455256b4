/*
 * Stand-in for the game: the one short run that does the host's part. It loads the mod, builds a
 * map with a powered dispenser, hoppers stocked from the command line (Def=count ...) and
 * colonists of different diets, feeds each colonist through the game's food job giver, then draws
 * the menu tab, opens the settings window through the building's gizmo and chooses its tabs,
 * toggles the overlay, saves and loads the building, spawns all dishes in dev mode and despawns
 * the building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace KFD.Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            HostWorld.Load();
            Console.WriteLine($"== Loaded: job {DefDatabase<JobDef>.GetNamed("KFD_UseKFoodDispenser")}, fallback meal {KFDRecipeDatabase.FallbackMeal}, missing defs or keys: {Log.Errors.Count}");
            Find.ResearchManager.FinishProject(DefDatabase<ResearchProjectDef>.GetNamed("PackagedSurvivalMeal"));

            var map = HostWorld.NewMap();
            map.roofGrid.SetRoof(HostWorld.DispenserCell, DefDatabase<RoofDef>.GetNamed("RoofRockThin"));
            var dispenser = HostWorld.SpawnDispenser(map);
            HostWorld.Stock(dispenser, args.Length > 0 ? args : new[] { "RawRice=40", "RawPotatoes=20", "Meat_Cow=30", "Meat_Megaspider=20", "Meat_Human=20", "EggChickenUnfertilized=4" });
            Console.WriteLine($"== Dispenser at {dispenser.Position}, enabled: {string.Join(", ", dispenser.enabledRecipes)}, roof: {map.roofGrid.RoofAt(dispenser.Position)}");
            PrintStock(dispenser);

            var colonists = new[]
            {
                HostWorld.Colonist(map, "Park", new IntVec3(5, 0, 20)),
                HostWorld.Colonist(map, "Kim", new IntVec3(7, 0, 20), null, 0, "Vegetarian_Required"),
                HostWorld.Colonist(map, "Lee", new IntVec3(9, 0, 20), "Cannibal"),
                HostWorld.Colonist(map, "Choi", new IntVec3(11, 0, 20), "Ascetic", 2),
                HostWorld.Colonist(map, "Jung", new IntVec3(13, 0, 20), "Gourmand"),
                HostWorld.Colonist(map, "Han", new IntVec3(15, 0, 20), null, 0, "InsectMeatEating_Loved"),
            };
            foreach (var pawn in colonists) Feed(pawn);

            Console.WriteLine("== Hoppers emptied but for fungus, which no dish uses");
            foreach (var t in map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item).ToList()) t.Destroy();
            HostWorld.Stock(dispenser, "RawFungus", 20);
            Feed(colonists[0]);

            Console.WriteLine("== Menu tab");
            HostWorld.Stock(dispenser, "RawRice", 30);
            Find.Selector.SingleSelectedThing = dispenser;
            new ITab_KFD_Menu().DoTabGUI();

            var gizmos = dispenser.GetGizmos().OfType<Command>().ToList();
            Console.WriteLine($"== Gizmos: {string.Join(", ", gizmos.Select(g => g.defaultLabel))}");
            Console.WriteLine("== Settings window, pressing one Remove, one Add and the external recipe menu");
            gizmos.First(g => g.defaultLabel == "KFD_GizmoSettings".Translate()).ProcessInput(null);
            Console.WriteLine($"Enabled before: {string.Join(", ", dispenser.enabledRecipes)}");
            foreach (var button in new[] { "KFD_BtnRemove", "KFD_BtnAdd", "KFD_BtnAddExternal" })
            {
                // Press has no counterpart in the game's Widgets. Here it marks a button label as
                // clicked, and the next WindowStackOnGUI pass acts on it.
                Widgets.Press(button.Translate());
                Find.WindowStack.WindowStackOnGUI();
                Console.WriteLine($"Enabled after {button}: {string.Join(", ", dispenser.enabledRecipes)}");
            }
            DrawSettings("KFD_TabFine", true);
            var menu = Find.WindowStack.WindowOfType<FloatMenu>();
            Console.WriteLine($"External menu: {string.Join(", ", menu.options.Select(o => o.Label))}; choosing {menu.options[0].Label}");
            menu.options[0].Chosen();
            Console.WriteLine($"Enabled after: {string.Join(", ", dispenser.enabledRecipes)}");
            DrawSettings("KFD_TabExternal", false);

            var overlay = gizmos.OfType<Command_Toggle>().Single();
            Console.WriteLine($"== Overlay {overlay.isActive()}, roof {map.roofGrid.RoofAt(dispenser.Position)}; toggling");
            overlay.ProcessInput(null);
            Console.WriteLine($"Overlay {overlay.isActive()}, roof {map.roofGrid.RoofAt(dispenser.Position)} / {map.roofGrid.RoofAt(dispenser.Position + IntVec3.North) ?? (object)"none"}");

            var saved = Scribe.SaveDeep(dispenser);
            Console.WriteLine($"== Saved:\n{saved}");
            var loaded = Scribe.LoadDeep<Building_KoreanFoodDispenser>(saved);
            var loadedToggle = loaded.GetGizmos().OfType<Command_Toggle>().Single();
            Console.WriteLine($"Loaded: enabled {string.Join(", ", loaded.enabledRecipes)}, overlay {loadedToggle.isActive()}");

            overlay.ProcessInput(null);
            Console.WriteLine($"== Overlay back on {overlay.isActive()}, roof {map.roofGrid.RoofAt(dispenser.Position)}");
            Prefs.DevMode = true;
            Console.WriteLine("== Dev mode: spawning all dishes");
            dispenser.GetGizmos().OfType<Command_Action>().Last().ProcessInput(null);
            foreach (var t in map.listerThings.AllThings.Where(t => t.def.defName.StartsWith("KFD_") && t.def.ingestible != null))
                Console.WriteLine($"  {t.Label} at {t.Position}");

            dispenser.DeSpawn();
            Console.WriteLine($"== Despawned: roof {map.roofGrid.RoofAt(dispenser.Position)} / {map.roofGrid.RoofAt(dispenser.Position + IntVec3.North) ?? (object)"none"}");
        }

        private static void Feed(Pawn pawn)
        {
            var job = HostWorld.FoodJob(pawn);
            Console.WriteLine($"== {pawn.Name.ToStringShort} ({DietOf(pawn)}) is given {job?.ToString() ?? "no job"}");
            if (job == null) return;
            int carried = pawn.inventory.innerContainer.Count;
            var end = HostWorld.RunJob(pawn, job);
            var meal = pawn.inventory.innerContainer.Skip(carried).FirstOrDefault();
            Console.WriteLine($"  job ended {end}; meal in inventory: {meal?.Label ?? "none"}, ingredients: {string.Join(", ", meal?.TryGetComp<CompIngredients>().ingredients.Select(d => d.defName) ?? new string[0])}");
            Console.WriteLine($"  queued: {(meal != null && pawn.jobs.jobQueue.Count > 0 ? pawn.jobs.jobQueue[0].ToString() : "nothing")}");
            PrintStock((Building_KoreanFoodDispenser)job.targetA.Thing);
        }

        /// <summary>Draws the settings window, pressing the tab first if asked, and prints the dishes its grid holds.</summary>
        private static void DrawSettings(string tabKey, bool press)
        {
            if (press) Widgets.Press(tabKey.Translate());
            var screen = new List<string>();
            // The game's Widgets draws and has no Output hook. Here every drawn line is also
            // collected, so the grid's dishes can be read back from the "[tooltip] label" lines
            // before the hook is reset to the console.
            Widgets.Output = line => { screen.Add(line); Console.WriteLine(line); };
            Find.WindowStack.WindowStackOnGUI();
            Widgets.Output = Console.WriteLine;
            var grid = DefDatabase<RecipeDef>.AllDefsListForReading.Select(r => r.ProducedThingDef?.label ?? r.label)
                .Where(label => screen.Any(line => line.StartsWith($"[tooltip] {label}\n")));
            Console.WriteLine($"Grid under {tabKey.Translate()}: {string.Join(", ", grid)}");
        }

        private static string DietOf(Pawn pawn) =>
            string.Join(", ", pawn.story.traits.allTraits.Select(t => t.def.defName).Concat(pawn.Ideo?.precepts.Select(p => p.def.defName) ?? new string[0]).DefaultIfEmpty("plain"));

        private static void PrintStock(Building_KoreanFoodDispenser dispenser) =>
            Console.WriteLine($"  hopper stock: {string.Join(", ", KFDRecipeDatabase.GetHopperStock(dispenser).Select(kv => $"{kv.Key.defName}={kv.Value}"))}");
    }
}
