using System.Linq;
using KFD;
using KFD.Host;
using RimWorld;
using Verse;
using Xunit;

// The game's state (defs, current map, window stack) is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KFD.Tests
{
    /// <summary>A fresh map with a powered dispenser, its hoppers stocked as given, as each test starts.</summary>
    public abstract class World
    {
        protected readonly Map map;
        protected readonly Building_KoreanFoodDispenser dispenser;

        protected World()
        {
            HostWorld.Load();
            Prefs.DevMode = false;
            Find.WindowStack = new WindowStack();
            Log.Errors.Clear();
            map = HostWorld.NewMap();
            dispenser = HostWorld.SpawnDispenser(map);
        }

        protected const string FullStock = "RawRice=40 RawPotatoes=20 Meat_Cow=30 EggChickenUnfertilized=4";

        protected void Stock(string stock) => HostWorld.Stock(dispenser, stock.Split(' '));

        protected Pawn Colonist(string trait = null, int degree = 0, params string[] precepts) =>
            HostWorld.Colonist(map, "Tester" + map.listerThings.AllThings.Count, new IntVec3(map.listerThings.AllThings.Count % 20, 0, 20), trait, degree, precepts);

        protected string Pick(Pawn pawn) => KFDRecipeDatabase.SelectBestRecipe(pawn, dispenser)?.defName;

        protected int StockOf(string defName) =>
            KFDRecipeDatabase.GetHopperStock(dispenser).FirstOrDefault(kv => kv.Key.defName == defName).Value;
    }
}
