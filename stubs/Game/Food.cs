/*
 * Stand-in for the game's food rules (RimWorld.FoodUtility): which food a pawn will eat, how good
 * a source is, what kind of meat a def is, and the search for the best food source on a map.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public enum MeatSourceCategory { Undefined, Ordinary, Insect, Humanlike }

    public static class FoodUtility
    {
        /// <summary>Meat by the race of the creature it comes from; anything that is not meat is Undefined.</summary>
        public static MeatSourceCategory GetMeatSourceCategory(ThingDef source)
        {
            if (!source.IsMeat) return MeatSourceCategory.Undefined;
            var race = source.ingestible.sourceDef?.race;
            if (race != null && race.Humanlike) return MeatSourceCategory.Humanlike;
            if (race != null && race.fleshType == "Insectoid") return MeatSourceCategory.Insect;
            return MeatSourceCategory.Ordinary;
        }

        /// <summary>An ingestible that the pawn's food policy, if any, allows.</summary>
        public static bool WillEat(Pawn p, ThingDef food, Pawn getter = null, bool careIfNotAcceptableForTitle = true, bool allowVenerated = false) =>
            food.ingestible != null && (p.foodRestriction?.CurrentFoodPolicy?.filter.Allows(food) ?? true);

        /// <summary>Better food scores higher, each cell of distance costs one point.</summary>
        public static float FoodOptimality(Pawn eater, Thing foodSource, ThingDef foodDef, float dist, bool takingToInventory = false) =>
            300f + 20f * (int)foodDef.ingestible.preferability - dist;

        public static bool HasVegetarianRequiredPrecept(Ideo ideo) => ideo.precepts.Any(p => p.def.defName == "Vegetarian_Required");
        public static bool HasMeatEatingRequiredPrecept(Ideo ideo) => ideo.precepts.Any(p => p.def.defName == "MeatEating_Required");

        /// <summary>
        /// The reachable food source with the best optimality: a dispenser that can dispense now
        /// (reported as its dispensable def) or a food item the eater will eat.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing BestFoodSourceOnMap(Pawn getter, Pawn eater, bool desperate, out ThingDef foodDef,
            bool allowDispenserFull = true, bool allowForbidden = false, bool allowSociallyImproper = false)
        {
            foodDef = null;
            Thing best = null;
            float bestScore = float.MinValue;
            foreach (var t in getter.Map.listerThings.AllThings.ToList())
            {
                ThingDef def;
                PathEndMode peMode = PathEndMode.Touch;
                if (t is Building_NutrientPasteDispenser d)
                {
                    if (!allowDispenserFull || !d.CanDispenseNow) continue;
                    def = d.DispensableDef;
                    peMode = PathEndMode.InteractionCell;
                }
                else if (t.def.category == ThingCategory.Item && t.def.IsNutritionGivingIngestible) def = t.def;
                else continue;
                if (!allowForbidden && t.IsForbidden(getter)) continue;
                if (!WillEat(eater, def, getter)) continue;
                if (!getter.Map.reachability.CanReach(getter.Position, t, peMode, TraverseParms.For(getter))) continue;
                float score = FoodOptimality(eater, t, def, (getter.Position - t.Position).LengthManhattan);
                if (score > bestScore) { best = t; bestScore = score; foodDef = def; }
            }
            return best;
        }
    }
}
