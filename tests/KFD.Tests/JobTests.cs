using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using KFD.Host;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace KFD.Tests
{
    /// <summary>One test a job, through the mod as the host joins it.</summary>
    public class JobTests : World
    {
        [Fact]
        public void LoadingTheModPatchesTheGameAndFindsItsDefs()
        {
            // TryGiveJob is looked up by name rather than nameof because it is not public.
            // Harmony.GetPatchInfo returns null for a method with no patches, so a missing patch
            // surfaces as an exception here rather than as an assertion message.
            var owners = new[] { AccessTools.Method(typeof(FoodUtility), nameof(FoodUtility.BestFoodSourceOnMap)), AccessTools.Method(typeof(JobGiver_GetFood), "TryGiveJob") }
                .SelectMany(m => Harmony.GetPatchInfo(m).Postfixes.Select(p => p.owner));
            Assert.All(owners, o => Assert.Equal("com.kfd.mod", o));
            // Two postfixes in total across both methods, all under the mod's Harmony id.
            Assert.Equal(2, owners.Count());
            Assert.Equal(typeof(KFD_JobDriver_UseKFoodDispenser), DefDatabase<JobDef>.GetNamed("KFD_UseKFoodDispenser").driverClass);
            Assert.Equal("KFD_Bibimbap", KFDRecipeDatabase.FallbackMeal.defName);
            // The lavish dish waits for its research.
            Assert.Equal(new[] { "KFD_CookBibimbap", "KFD_CookGyeranBap", "KFD_CookJapchae", "KFD_CookBulgogi" }, KFDRecipeDatabase.AllRecipes.Select(r => r.defName));
            // A fresh dispenser enables every recipe the database lists, in the same order.
            Assert.Equal(KFDRecipeDatabase.AllRecipes, dispenser.enabledRecipes);
        }

        [Fact]
        public void FoodSearchReturnsTheDispenserAndTheJobGiverSwapsTheJob()
        {
            Stock(FullStock);
            var pawn = Colonist();
            // The patched search returns the building itself, and its out food def is the
            // building's DispensableDef.
            Assert.Same(dispenser, FoodUtility.BestFoodSourceOnMap(pawn, pawn, false, out var foodDef));
            Assert.Equal(dispenser.DispensableDef, foodDef);
            var job = HostWorld.FoodJob(pawn);
            Assert.Equal("KFD_UseKFoodDispenser", job.def.defName);
            Assert.Same(dispenser, job.targetA.Thing);

            // Any other food keeps the game's Ingest job.
            dispenser.GetComp<CompPowerTrader>().PowerOn = false;
            // With the power off, the dispenser is no longer chosen, so the simple meal becomes
            // the food and the job giver leaves the game's Ingest job as it is. Each FoodJob call
            // asks the job giver afresh.
            var meal = HostWorld.Spawn(map, "MealSimple", new IntVec3(3, 0, 3));
            Assert.Equal(JobDefOf.Ingest, HostWorld.FoodJob(pawn).def);
            Assert.Same(meal, HostWorld.FoodJob(pawn).targetA.Thing);
        }

        [Fact]
        public void JobDriverDispensesFromTheHoppersAndQueuesIngest()
        {
            Stock(FullStock);
            var pawn = Colonist();
            Assert.Equal(JobCondition.Succeeded, HostWorld.RunJob(pawn, HostWorld.FoodJob(pawn)));
            var meal = pawn.inventory.innerContainer.Single();
            // A colonist with no diet rules gets bulgogi from the full stock, and its ingredients
            // are listed cow meat first, then rice.
            Assert.Equal("KFD_Bulgogi", meal.def.defName);
            Assert.Equal(new[] { "Meat_Cow", "RawRice" }, meal.TryGetComp<CompIngredients>().ingredients.Select(d => d.defName));
            // Pins the hopper counts left after dispensing one bulgogi; potatoes are not among its
            // ingredients, so their count stays at 20.
            Assert.Equal((22, 36, 20), (StockOf("Meat_Cow"), StockOf("RawRice"), StockOf("RawPotatoes")));
            Assert.Equal(JobDefOf.Ingest, pawn.jobs.jobQueue[0].def);
            Assert.Same(meal, pawn.jobs.jobQueue[0].targetA.Thing);
            // The pawn ends standing on the interaction cell, and the queued Ingest targets the
            // very meal now in its inventory.
            Assert.Equal(dispenser.InteractionCell, pawn.Position);
        }

        [Fact]
        public void AFullInventoryDropsTheMealNearThePawn()
        {
            Stock(FullStock);
            var pawn = Colonist();
            // With no stack allowed, the meal cannot go into the inventory. It is dropped instead,
            // within a squared horizontal distance of 2, that is, the pawn's own cell or any of
            // its eight neighbours ((1, 1) gives 2, (2, 0) gives 4).
            pawn.inventory.innerContainer.maxStacks = 0;
            Assert.Equal(JobCondition.Succeeded, HostWorld.RunJob(pawn, HostWorld.FoodJob(pawn)));
            Assert.Contains(map.listerThings.AllThings, t => t.def.defName == "KFD_Bulgogi" && (t.Position - pawn.Position).LengthHorizontalSquared <= 2);
            // A meal that was dropped rather than carried gets no Ingest job queued.
            Assert.Equal(0, pawn.jobs.jobQueue.Count);
        }

        [Fact]
        public void DishSelectionFollowsEachDiet()
        {
            // Human meat is added to the full stock so that the cannibal below has it to pick.
            Stock(FullStock + " Meat_Human=20");
            // The selection trace goes to the console, so Console.Out is swapped for a
            // StringWriter only around the plain colonist's pick and restored even if the
            // assertion fails.
            var (stdout, trace) = (System.Console.Out, new System.IO.StringWriter());
            System.Console.SetOut(trace);
            try { Assert.Equal("KFD_CookBulgogi", Pick(Colonist())); }
            finally { System.Console.SetOut(stdout); }
            Assert.Contains("[Step 5]", trace.ToString());
            Assert.Contains("▶ bulgogi", trace.ToString());
            // The vegetarian precept steers the pick away from the meat dishes to japchae.
            Assert.Equal("KFD_CookJapchae", Pick(Colonist(null, 0, "Vegetarian_Required")));
            var cannibal = Colonist("Cannibal");
            Assert.Equal(JobCondition.Succeeded, HostWorld.RunJob(cannibal, HostWorld.FoodJob(cannibal)));
            // The cannibal's dish is checked through a real run, by the human meat among its
            // ingredients.
            Assert.Contains(cannibal.inventory.innerContainer.Single().TryGetComp<CompIngredients>().ingredients, d => d.defName == "Meat_Human");
        }

        [Fact]
        public void MenuTabAndSettingsWindowDrawAndAddAndRemoveDishes()
        {
            Stock(FullStock);
            Colonist("Gourmand");
            var screen = new List<string>();
            // Every drawn line from here until the finally block is collected in screen.
            Widgets.Output = screen.Add;
            try
            {
                Find.Selector.SingleSelectedThing = dispenser;
                new ITab_KFD_Menu().DoTabGUI();
                Assert.Contains("[tab] Menu", screen);
                Assert.Contains("[icon] bulgogi", screen);

                // With dev mode off, the first action gizmo is the settings command, which opens
                // Dialog_KFDSettings on the window stack.
                dispenser.GetGizmos().OfType<Command_Action>().First().ProcessInput(null);
                Assert.NotNull(Find.WindowStack.WindowOfType<Dialog_KFDSettings>());
                // Each press takes effect on the next WindowStackOnGUI pass: Remove takes the four
                // enabled dishes down to 3, and Add brings them back to 4.
                Widgets.Press("Remove");
                Find.WindowStack.WindowStackOnGUI();
                Assert.Equal(3, dispenser.enabledRecipes.Count);
                Widgets.Press("Add");
                Find.WindowStack.WindowStackOnGUI();
                Assert.Equal(4, dispenser.enabledRecipes.Count);
                Widgets.Press("Fine");
                // Clearing here makes the tooltip checks see only the Fine tab's pass.
                screen.Clear();
                Find.WindowStack.WindowStackOnGUI();
                Assert.Contains(screen, l => l.StartsWith("[tooltip] bulgogi\n"));
                // The Fine tab's grid shows bulgogi but not gyeran-bap. Tooltip lines start with
                // the dish label followed by a newline, so the prefix does not match longer
                // labels.
                Assert.DoesNotContain(screen, l => l.StartsWith("[tooltip] gyeran-bap\n"));
                Widgets.Press("Add other recipe...");
                Find.WindowStack.WindowStackOnGUI();
                Find.WindowStack.WindowOfType<FloatMenu>().options.Single(o => o.Label == "Simple meal").Chosen();
                // Choosing a game recipe from the float menu appends it after the dispenser's own
                // dishes.
                Assert.Equal("CookMealSimple", dispenser.enabledRecipes.Last().defName);
                // The Gourmand colonist's trait is shown as a label in one of the passes drawn
                // since the clear.
                Assert.Contains("[label] Gourmand", screen);
            }
            finally { Widgets.Output = System.Console.WriteLine; }
            // Drawing all of this logs no errors, such as missing defs or translation keys.
            Assert.Empty(Log.Errors);
        }

        [Fact]
        public void OverlayToggleSwapsTheRoofAndDespawnRestoresIt()
        {
            // The building is respawned under a thin rock roof, so the spawn sees a natural roof
            // to swap.
            var cell = dispenser.Position;
            dispenser.DeSpawn();
            map.roofGrid.SetRoof(cell, DefDatabase<RoofDef>.GetNamed("RoofRockThin"));
            GenSpawn.Spawn(dispenser, cell, map);
            var toggle = dispenser.GetGizmos().OfType<Command_Toggle>().Single();
            Assert.True(toggle.isActive());
            // With the overlay on, the north neighbour gets a constructed roof.
            Assert.Equal(RoofDefOf.RoofConstructed, map.roofGrid.RoofAt(cell + IntVec3.North));

            toggle.ProcessInput(null);
            Assert.False(toggle.isActive());
            Assert.Equal("RoofRockThin", map.roofGrid.RoofAt(cell).defName);
            // Turning the overlay off puts the rock roof back on the building's cell and leaves no
            // roof on the north cell.
            Assert.Null(map.roofGrid.RoofAt(cell + IntVec3.North));

            toggle.ProcessInput(null);
            Assert.Equal(RoofDefOf.RoofConstructed, map.roofGrid.RoofAt(cell));
            dispenser.DeSpawn();
            // Despawning with the overlay on restores the rock roof and clears the north cell
            // again.
            Assert.Equal("RoofRockThin", map.roofGrid.RoofAt(cell).defName);
            Assert.Null(map.roofGrid.RoofAt(cell + IntVec3.North));
        }

        [Fact]
        public void SaveAndLoadKeepTheMenuAndOverlay()
        {
            // Both the recipe list and the toggle are moved off their defaults, so a round trip
            // that kept only the defaults would fail.
            dispenser.enabledRecipes.RemoveAt(0);
            dispenser.GetGizmos().OfType<Command_Toggle>().Single().ProcessInput(null);
            var loaded = Scribe.LoadDeep<Building_KoreanFoodDispenser>(Scribe.SaveDeep(dispenser));
            Assert.Equal(dispenser.enabledRecipes, loaded.enabledRecipes);
            Assert.False(loaded.GetGizmos().OfType<Command_Toggle>().Single().isActive());
        }

        [Fact]
        public void DevModeSpawnsEveryDishNearTheBuilding()
        {
            // With dev mode off there are two gizmos: the settings action and the overlay toggle.
            Assert.Equal(2, dispenser.GetGizmos().Count());
            Prefs.DevMode = true;
            dispenser.GetGizmos().OfType<Command_Action>().Last().ProcessInput(null);
            var dishes = map.listerThings.AllThings.Where(t => t.def.defName.StartsWith("KFD_") && t.def.ingestible != null).ToList();
            Assert.Equal(5, dishes.Count);
            // Every KFD dish lies within a squared horizontal distance of 2 of the cell three
            // steps north of the building.
            Assert.All(dishes, d => Assert.True((d.Position - (dispenser.Position + IntVec3.North * 3)).LengthHorizontalSquared <= 2));
        }
    }
}
