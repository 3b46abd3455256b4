/*
 * Picks the hopper items a dispenser would consume for one recipe and eater. It gathers
 * nutrition-giving items on hopper cells next to the dispenser. For each ingredient it filters
 * those items, checks that what earlier ingredients left of them is enough, and takes stacks in
 * order of the eater's meat preferences. A null result means at least one ingredient is short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace KFD
{
    public static class KFDIngredientConsumer
    {
        public static List<(Thing, int)> ResolveMaterials(RecipeDef recipe, Building_KoreanFoodDispenser dispenser, Pawn eater)
        {
            List<(Thing, int)> result = new List<(Thing, int)>();
            List<Thing> hopperThings = GetHopperThings(dispenser);
            KFDPawnProfile profile = KFDPawnAnalyzer.Analyze(eater);
            // What earlier ingredients left of each stack, so no stack is promised twice.
            Dictionary<Thing, int> left = hopperThings.ToDictionary(t => t, t => t.stackCount);

            foreach (IngredientCount req in recipe.ingredients)
            {
                // The base count is truncated, so 2.5 needs 2.
                int needed = (int)req.GetBaseCount();
                List<Thing> avail = hopperThings
                    .Where(t => req.filter.Allows(t.def))
                    .ToList();

                if (avail.Sum(t => left[t]) < needed)
                    return null;

                // Non-cannibals score human meat at -500, and insect meat scores -150 unless it is
                // loved, so ordinary items are taken first; ties keep hopper order.
                avail = avail.OrderByDescending(t => GetIngredientPriority(t.def, profile)).ToList();

                int remaining = needed;
                foreach (Thing t in avail)
                {
                    if (remaining <= 0) break;
                    int take = Math.Min(remaining, left[t]);
                    if (take <= 0) continue;
                    result.Add((t, take));
                    left[t] -= take;
                    remaining -= take;
                }
            }
            return result;
        }

        private static int GetIngredientPriority(ThingDef ing, KFDPawnProfile profile)
        {
            int score = 0;
            if (ing.IsInsectMeat())
                score += profile.PrefersInsectMeat ? 150 : -150;
            if (ing.IsHumanMeat())
                score += profile.IsCannibal ? 200 : -500;
            return score;
        }

        /// <summary>
        /// True when the filter allows any raw meat def; false when that category def is null.
        /// </summary>
        private static bool FilterAllowsMeatCategory(ThingFilter filter)
        {
            ThingCategoryDef cat = ThingCategoryDefOf.MeatRaw;
            if (cat == null) return false;
            return cat.DescendantThingDefs.Any(td => filter.Allows(td));
        }

        private static List<Thing> GetHopperThings(Building_KoreanFoodDispenser dispenser)
        {
            List<Thing> result = new List<Thing>();
            foreach (IntVec3 cell in dispenser.AdjCellsCardinalInBounds)
            {
                List<Thing> thingList = cell.GetThingList(dispenser.Map);
                // Cells without a hopper are skipped, so only items on hoppers in the four side
                // cells count.
                if (!thingList.Any(t => t.IsHopper()))
                    continue;
                foreach (Thing t in thingList)
                {
                    if (t.def?.IsNutritionGivingIngestible ?? false)
                        result.Add(t);
                }
            }
            return result;
        }
    }
}
