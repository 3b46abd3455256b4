/*
 * Harmony postfix on the map's best-food-source search: after the game picks, it finds the nearest
 * reachable Korean food dispenser that passes the dispenser checks and has a recipe for the eater.
 * It takes over the result when the game found nothing or when the dispenser scores higher on food
 * optimality, and then reports nutrient paste as the food def.
 */
using System;
using RimWorld;
using Verse;
using Verse.AI;
using HarmonyLib;
using KFD;

[HarmonyPatch(typeof(FoodUtility), nameof(FoodUtility.BestFoodSourceOnMap))]
public static class Patch_FoodUtility_BestFoodSourceOnMap
{
    public static void Postfix(
        Pawn getter,
        Pawn eater,
        bool desperate,
        ref ThingDef foodDef,
        bool allowDispenserFull,
        bool allowForbidden,
        bool allowSociallyImproper,
        ref Thing __result)
    {
        // Getters that aren't tool users or can't manipulate keep the game's choice.
        if (!getter.RaceProps.ToolUser) return;
        if (!getter.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation)) return;
        Predicate<Thing> validator = delegate (Thing t)
        {
            if (t is not Building_KoreanFoodDispenser d) return false;
            // When full dispensers aren't allowed, no dispenser passes, so the game's result
            // stays.
            if (!allowDispenserFull) return false;
            if (!d.powerComp.PowerOn) return false;
            if (!d.HasEnoughFeedstockInHoppers()) return false;
            // The eater must accept nutrient paste, the def this dispenser is scored and reported
            // as.
            if (!FoodUtility.WillEat(eater, ThingDefOf.MealNutrientPaste, getter, true, false)) return false;
            if (t.Faction != getter.Faction && t.Faction != getter.HostFaction) return false;
            if (!allowForbidden && t.IsForbidden(getter)) return false;
            if (!t.InteractionCell.Standable(t.Map)) return false;
            if (!allowSociallyImproper && !t.IsSociallyProper(getter) && !t.IsSociallyProper(eater, eater.IsPrisonerOfColony))
                return false;
            if (!getter.Map.reachability.CanReachNonLocal(
                    getter.Position,
                    new TargetInfo(t.InteractionCell, t.Map),
                    PathEndMode.OnCell,
                    TraverseParms.For(getter)))
                return false;

            // 한국 식사가 실제로 나올 수 있는지 확인
            return KFDRecipeDatabase.SelectBestRecipe(eater, d) != null;
        };

        // Only things of the dispenser def are searched; 9999 puts no practical limit on distance.
        var closest = GenClosest.ClosestThingReachable(
            getter.Position,
            getter.Map,
            ThingRequest.ForDef(DefDatabase<ThingDef>.GetNamed("KFD_KoreanFoodDispenser")),
            PathEndMode.InteractionCell,
            TraverseParms.For(getter),
            maxDistance: 9999f,
            validator: validator);

        var kfd = closest as Building_KoreanFoodDispenser;
        if (kfd == null) return;

        if (__result != null)
        {
            // Both options are scored with the Manhattan distance from the getter. Ties keep the
            // game's choice: scores 5 and 5 return early.
            float kfdScore = FoodUtility.FoodOptimality(
                eater, kfd, ThingDefOf.MealNutrientPaste,
                (getter.Position - kfd.Position).LengthManhattan,
                false);

            float existingScore = FoodUtility.FoodOptimality(
                eater, __result, foodDef,
                (getter.Position - __result.Position).LengthManhattan,
                false);

            if (kfdScore <= existingScore) return;
        }
        __result = kfd;
        foodDef = ThingDefOf.MealNutrientPaste;
    }
}
