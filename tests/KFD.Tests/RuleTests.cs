/*
 * Xunit facts that each stock the dispenser's hoppers, make colonists with given traits, degrees
 * and precepts, and check what the game code decides for them. Most tests read the recipe choice
 * through Pick or SelectBestRecipe. The rest run the food job through HostWorld and then check the
 * hopper stock, the pawn's inventory or how the job ended. The last test compares the English and
 * Korean keyed translation files.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using KFD.Host;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace KFD.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class RuleTests : World
    {
        [Fact]
        public void UnpoweredEmptyForbiddenOrUnreachableDispensersAreSkipped()
        {
            var pawn = Colonist();
            // With the hoppers still empty, no food job is offered at all.
            Assert.Null(HostWorld.FoodJob(pawn));
            Stock(FullStock);
            // A null job also passes, so each check only requires that the dispenser is not the
            // target.
            void Skipped() => Assert.NotEqual(dispenser, HostWorld.FoodJob(pawn)?.targetA.Thing);
            // Each blocking condition is undone before the next one is set, so only one reason for
            // skipping applies at a time.
            dispenser.GetComp<CompPowerTrader>().PowerOn = false;
            Skipped();
            dispenser.GetComp<CompPowerTrader>().PowerOn = true;
            dispenser.SetForbidden(true);
            Skipped();
            dispenser.SetForbidden(false);
            // Walls on all eight cells around the pawn leave the dispenser unreachable while it
            // stays powered and allowed.
            foreach (var dx in new[] { -1, 0, 1 })
                foreach (var dz in new[] { -1, 0, 1 })
                    if (dx != 0 || dz != 0) HostWorld.Spawn(map, "Wall", pawn.Position + new IntVec3(dx, 0, dz));
            Skipped();
        }

        [Fact]
        public void MeatBansExcludeMeatDishes()
        {
            Stock(FullStock);
            // Both a vegetarian precept and a slaughter ban must lead to a meatless recipe, even
            // with 30 beef in stock.
            foreach (var pawn in new[] { Colonist(null, 0, "Vegetarian_Required"), Colonist(null, 0, "AnimalSlaughter_Prohibited") })
                Assert.False(KFDRecipeDatabase.RecipeUsesMeat(KFDRecipeDatabase.SelectBestRecipe(pawn, dispenser)));
            // Without Ideology the precepts are not read.
            ModsConfig.IdeologyActive = false;
            // ModsConfig is global, so finally restores the flag for the tests that run after this
            // one.
            try { Assert.Equal("KFD_CookBulgogi", Pick(Colonist(null, 0, "Vegetarian_Required"))); }
            finally { ModsConfig.IdeologyActive = true; }
        }

        [Fact]
        public void HumanMeatIsForCannibalsOnly()
        {
            // The only meat here is human meat, so the non-cannibal falls back to japchae and only
            // the cannibal gets bulgogi.
            Stock("RawRice=40 RawPotatoes=20 Meat_Human=20");
            Assert.Equal("KFD_CookJapchae", Pick(Colonist()));
            Assert.Equal("KFD_CookBulgogi", Pick(Colonist("Cannibal")));
        }

        [Fact]
        public void HoppersGiveInsectAndHumanMeatOnlyToThoseWhoWantIt()
        {
            // A stack taken by one ingredient is not promised again to the next.
            Stock("RawRice=7 RawPotatoes=3");
            var first = Colonist();
            HostWorld.RunJob(first, HostWorld.FoodJob(first));
            // One job empties both stacks, 7 rice and 3 potatoes.
            Assert.Equal((0, 0), (StockOf("RawRice"), StockOf("RawPotatoes")));

            Stock("RawRice=40 Meat_Cow=8 Meat_Megaspider=8 Meat_Human=8");
            var plain = Colonist();
            HostWorld.RunJob(plain, HostWorld.FoodJob(plain));
            // Single() also checks that the job left exactly one meal in the inventory.
            Assert.Equal(new[] { "Meat_Cow", "RawRice" }, plain.inventory.innerContainer.Single().TryGetComp<CompIngredients>().ingredients.Select(d => d.defName));
            var insectLover = Colonist(null, 0, "InsectMeatEating_Loved");
            HostWorld.RunJob(insectLover, HostWorld.FoodJob(insectLover));
            Assert.Contains(insectLover.inventory.innerContainer.Single().TryGetComp<CompIngredients>().ingredients, d => d.defName == "Meat_Megaspider");
            // After both jobs the beef and megaspider stacks are used up, while the 8 human meat
            // stays in the hopper.
            Assert.Equal((0, 0, 8), (StockOf("Meat_Cow"), StockOf("Meat_Megaspider"), StockOf("Meat_Human")));
        }

        [Fact]
        public void AsceticsAndFoodPoliciesKeepToPlainDishes()
        {
            Stock(FullStock);
            // A degree-2 ascetic is held to tier 0 dishes.
            Assert.Equal(0, KFDRecipeDatabase.GetPreferabilityTier(KFDRecipeDatabase.SelectBestRecipe(Colonist("Ascetic", 2), dispenser)));
            Assert.True(KFDPawnAnalyzer.Analyze(Colonist("Ascetic")).EffectiveLavishBanned);
            var simpleOnly = Colonist();
            // A policy allowing only raw rice and simple meals still permits bibimbap.
            simpleOnly.foodRestriction.CurrentFoodPolicy = new FoodPolicy { filter = new ThingFilter { thingDefs = { ThingDef.Named("RawRice"), ThingDef.Named("MealSimple") } } };
            Assert.Equal("KFD_CookBibimbap", Pick(simpleOnly));
        }

        [Fact]
        public void UnfinishedResearchOrShortStockDropsADish()
        {
            // Rice counts for bibimbap's rice or its plant food, not both.
            Stock("RawRice=5");
            // 5 rice cannot cover both of bibimbap's roles, so no dish is picked.
            Assert.Null(Pick(Colonist()));
            Stock("RawRice=40 RawPotatoes=20 Meat_Cow=12");
            dispenser.enabledRecipes.Add(DefDatabase<RecipeDef>.GetNamed("KFD_CookGalbijjim"));
            // Galbijjim is enabled, yet the gourmand still gets bulgogi, which the test's name
            // puts down to unfinished research.
            Assert.Equal("KFD_CookBulgogi", Pick(Colonist("Gourmand")));
            // With beef cut from 12 to 7, bulgogi no longer fits and japchae is chosen.
            map.listerThings.AllThings.Single(t => t.def.defName == "Meat_Cow").stackCount = 7;
            Assert.Equal("KFD_CookJapchae", Pick(Colonist("Gourmand")));
        }

        [Fact]
        public void WithNoDishToMakeTheJobEndsIncompletable()
        {
            Stock("RawFungus=20");
            var pawn = Colonist();
            Assert.Null(dispenser.TryDispenseFood());
            // Fungus alone makes no dish, so the job ends Incompletable and leaves the inventory
            // and the fungus untouched.
            Assert.Equal(JobCondition.Incompletable, HostWorld.RunJob(pawn, JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("KFD_UseKFoodDispenser"), dispenser)));
            Assert.Empty(pawn.inventory.innerContainer);
            Assert.Equal(20, StockOf("RawFungus"));

            // Losing power while waiting fails the job too.
            Stock("RawRice=40 RawPotatoes=20");
            pawn.jobs.StartJob(HostWorld.FoodJob(pawn));
            dispenser.GetComp<CompPowerTrader>().PowerOn = false;
            // One tick without power is enough to end the job, and the 40 rice is never taken.
            Find.TickManager.DoSingleTick();
            Assert.Equal(JobCondition.Incompletable, pawn.jobs.lastJobEndCondition);
            Assert.Equal(40, StockOf("RawRice"));
        }

        [Fact]
        public void KoreanAndEnglishKeyedFilesHoldTheSameKeys()
        {
            var root = LoadedModManager.FindModRoot(System.AppContext.BaseDirectory);
            // The element names of each Keyed file, sorted, so the two languages compare
            // regardless of order.
            string[] Keys(string lang) => XDocument.Load(Path.Combine(root, "Languages", lang, "Keyed", "KFD.xml")).Root.Elements().Select(e => e.Name.LocalName).OrderBy(k => k).ToArray();
            Assert.Equal(Keys("English"), Keys("Korean"));
            // A key that translates to itself did not resolve.
            Assert.All(Keys("English"), k => Assert.NotEqual(k, k.Translate()));
        }
    }
}
