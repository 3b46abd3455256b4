/*
 * Classifies a ThingDef as insect or humanlike meat by comparing FoodUtility's meat source
 * category for it.
 */
using Verse;
using RimWorld;

namespace KFD
{
    public static class KFDThingDefExtensions
    {
        public static bool IsInsectMeat(this ThingDef def)
            => FoodUtility.GetMeatSourceCategory(def) == MeatSourceCategory.Insect;

        public static bool IsHumanMeat(this ThingDef def)
            => FoodUtility.GetMeatSourceCategory(def) == MeatSourceCategory.Humanlike;
    }
}
