/*
 * Condenses a pawn's traits, current food policy and ideology precepts into a flat profile of diet
 * flags for the menu tab and ingredient picker. Analyze starts from a permissive profile, and its
 * three steps fill separate fields, so their order does not change the result. A null pawn, or a
 * missing story, policy or ideology, leaves the related defaults in place.
 */
using System.Linq;
using RimWorld;
using Verse;

namespace KFD
{
    public class KFDPawnProfile
    {
        public int AsceticLevel = 0;
        public bool IsGourmand = false;
        public bool PrefersBlood = false;
        public bool IsCannibal = false;

        public bool MeatAllowed = true;
        public bool EggAllowed = true;
        public bool PlantFoodAllowed = true;
        public FoodPreferability MaxAllowedPreferability = FoodPreferability.MealLavish;

        public bool MeatProhibitedByIdeology = false;
        public bool MeatPreferredByIdeology = false;
        public bool VegetarianByIdeology = false;

        public bool LavishProhibitedByIdeology = false;
        public bool LavishPreferredByIdeology = false;

        public bool CannibalismIdeal = false;
        public bool PrefersInsectMeat = false;
        public bool MeatProhibitedBySlaughter = false;

        /// <summary>
        /// Meat counts as banned when the policy allows no meat def, the ideology requires
        /// vegetarian food, or it prohibits slaughter. Egg permission then separates vegetarian
        /// from vegan.
        /// </summary>
        public bool EffectiveMeatBanned =>
            (!MeatAllowed || MeatProhibitedByIdeology) || MeatProhibitedBySlaughter;

        public bool EffectiveVegetarian => EffectiveMeatBanned && EggAllowed;
        public bool EffectiveVegan      => EffectiveMeatBanned && !EggAllowed;
        /// <summary>
        /// Lavish food is out for any ascetic pawn (level 1 or more, even at trait degree 0), or when
        /// the best food the policy allows ranks below MealLavish.
        /// </summary>
        public bool EffectiveLavishBanned =>
            LavishProhibitedByIdeology ||
            AsceticLevel >= 1 ||
            MaxAllowedPreferability < FoodPreferability.MealLavish;

        public bool FineAllowed => MaxAllowedPreferability >= FoodPreferability.MealFine;
    }

    public static class KFDPawnAnalyzer
    {
        public static KFDPawnProfile Analyze(Pawn pawn)
        {
            KFDPawnProfile profile = new KFDPawnProfile();
            if (pawn == null) return profile;

            AnalyzeTraits(pawn, profile);
            AnalyzeFoodPolicy(pawn, profile);
            AnalyzeIdeology(pawn, profile);

            return profile;
        }

        private static void AnalyzeTraits(Pawn pawn, KFDPawnProfile p)
        {
            TraitSet traits = pawn.story?.traits;
            if (traits == null) return;

            if (traits.HasTrait(TraitDefOf.Ascetic))
                p.AsceticLevel = System.Math.Max(1, traits.GetTrait(TraitDefOf.Ascetic).Degree);

            // Looked up by name; if that def is not loaded, the lookup returns null and the flag
            // stays false.
            TraitDef gourmand = DefDatabase<TraitDef>.GetNamedSilentFail("Gourmand");
            if (gourmand != null && traits.HasTrait(gourmand))
                p.IsGourmand = true;

            if (traits.HasTrait(TraitDefOf.Bloodlust))
                p.PrefersBlood = true;

            TraitDef cannibal = DefDatabase<TraitDef>.GetNamedSilentFail("Cannibal");
            if (cannibal != null && traits.HasTrait(cannibal))
                p.IsCannibal = true;
        }

        private static void AnalyzeFoodPolicy(Pawn pawn, KFDPawnProfile p)
        {
            FoodPolicy policy = pawn.foodRestriction?.CurrentFoodPolicy;
            if (policy == null) return;

            var allowed = policy.filter.AllowedThingDefs.ToHashSet();
            // An empty allowed set returns early with all defaults kept, instead of marking every
            // food type as forbidden.
            if (allowed.Count == 0) return;

            // Each flag is true if at least one allowed ingestible carries the matching food-type
            // bit.
            p.MeatAllowed = allowed.Any(td =>
                td.ingestible != null && (td.ingestible.foodType & FoodTypeFlags.Meat) != 0);

            p.EggAllowed = allowed.Any(td =>
                td.ingestible != null && (td.ingestible.foodType & FoodTypeFlags.AnimalProduct) != 0);

            p.PlantFoodAllowed = allowed.Any(td =>
                td.ingestible != null && (td.ingestible.foodType & FoodTypeFlags.VegetableOrFruit) != 0);

            // Finds the highest preferability among allowed ingestibles. Raw food plus simple
            // meals gives MealSimple, which makes FineAllowed false and lavish banned.
            FoodPreferability highest = FoodPreferability.NeverForNutrition;
            foreach (ThingDef td in allowed)
            {
                if (td.ingestible == null) continue;
                if (td.ingestible.preferability > highest)
                    highest = td.ingestible.preferability;
            }
            p.MaxAllowedPreferability = highest;
        }

        private static void AnalyzeIdeology(Pawn pawn, KFDPawnProfile p)
        {
            // Precepts are read only when the Ideology expansion is active and the pawn has an
            // ideology.
            if (!ModsConfig.IdeologyActive) return;
            if (pawn.Ideo == null) return;

            Ideo ideo = pawn.Ideo;

            if (ideo.HasPrecept(DefDatabase<PreceptDef>.GetNamedSilentFail("AnimalSlaughter_Prohibited")))
            {
                p.MeatProhibitedBySlaughter = true;
            }
            if (ideo.HasPrecept(DefDatabase<PreceptDef>.GetNamedSilentFail("InsectMeatEating_Loved")))
            {
                p.PrefersInsectMeat = true;
            }
            if (FoodUtility.HasVegetarianRequiredPrecept(ideo))
            {
                p.MeatProhibitedByIdeology = true;
                p.VegetarianByIdeology     = true;
            }
            if (FoodUtility.HasMeatEatingRequiredPrecept(ideo))
            {
                p.MeatPreferredByIdeology = true;
            }
        }
    }
}
