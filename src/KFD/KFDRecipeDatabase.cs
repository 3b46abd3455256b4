/*
 * Chooses which dish a dispenser makes for a pawn, as a five-step pipeline. It sums the
 * nutrition-giving stock on hopper cells next to the dispenser and builds a diet profile for the
 * pawn. It drops ingredient defs that the profile forbids. It then keeps the enabled recipes that
 * have finished research, a product within the profile's preferability cap, and enough remaining
 * stock. Each survivor is scored from its product tier, trait and ideology adjustments, and its
 * best allowed ingredient, and the pick is random among those tied for the top score. Each step
 * appends a trace to a StringBuilder, which is written to the game's log.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Verse;

namespace KFD
{
    public static class KFDRecipeDatabase
    {
        /// <summary>
        /// Recomputed on every access, so each read walks the whole def database and allocates a
        /// new list. A recipe with both research fields null passes both checks.
        /// </summary>
        public static IReadOnlyList<RecipeDef> AllRecipes =>
            DefDatabase<RecipeDef>.AllDefsListForReading
                .Where(r => r.defName.Contains("KFD"))
                .Where(r => r.researchPrerequisite == null || r.researchPrerequisite.IsFinished)
                .Where(r => r.researchPrerequisites == null ||
                            r.researchPrerequisites.All(rp => rp.IsFinished))
                .ToList();

        /// <summary>
        /// Lazily enumerated, so each use rescans the def list; only defs with an ingestible block
        /// count as meals.
        /// </summary>
        private static IEnumerable<ThingDef> AllKFDMeals =>
            DefDatabase<ThingDef>.AllDefsListForReading
                .Where(td => td.defName.Contains("KFD") && td.ingestible != null);

        /// <summary>
        /// Picks the lowest preferability enum value among the meals, with ties going to the first
        /// in def-list order because OrderBy is stable. Falls back to vanilla nutrient paste when
        /// no such meal exists.
        /// </summary>
        public static ThingDef FallbackMeal =>
            AllKFDMeals.OrderBy(td => td.ingestible.preferability).FirstOrDefault()
            ?? ThingDefOf.MealNutrientPaste;

        // ================================================================
        // 레시피 선택: 재료 필터 → 하드 필터 → 점수 → 선정
        // ================================================================

        public static RecipeDef SelectBestRecipe(Pawn pawn, Building_KoreanFoodDispenser dispenser)
        {
            // The trace is written to the game's log on both ways out of the method.
            var log = new StringBuilder();
            // A null pawn still runs the pipeline, logged as "unknown" and analysed with a
            // default-constructed profile below.
            string pawnName = pawn?.Name?.ToStringShort ?? "unknown";
            log.AppendLine($"\n[KFD] ═══════════════════════════════════════");
            log.AppendLine($"[KFD] {pawnName} 식단 선택 시작");
            log.AppendLine($"[KFD] ═══════════════════════════════════════");

            // Step 1: 호퍼 재료 확인
            var hopperStock = GetHopperStock(dispenser);
            log.AppendLine($"[Step 1] 호퍼 재료 ({hopperStock.Count}종):");
            foreach (var kv in hopperStock) log.AppendLine($"  - {kv.Key.label} × {kv.Value}");

            // Step 2: 프로파일 분석
            var profile = pawn != null ? KFDPawnAnalyzer.Analyze(pawn) : new KFDPawnProfile();
            log.AppendLine($"[Step 2] 성향 분석:");
            log.AppendLine($"  육류금지: {profile.EffectiveMeatBanned}");
            log.AppendLine($"  달걀금지: {!profile.EggAllowed}");
            log.AppendLine($"  식물성금지: {!profile.PlantFoodAllowed}");
            log.AppendLine($"  식인종: {profile.IsCannibal}");
            log.AppendLine($"  곤충선호: {profile.PrefersInsectMeat}");
            log.AppendLine($"  미식가: {profile.IsGourmand}");
            log.AppendLine($"  금욕: {profile.AsceticLevel}");
            log.AppendLine($"  육류선호(사상): {profile.MeatPreferredByIdeology}");
            log.AppendLine($"  호화선호(사상): {profile.LavishPreferredByIdeology}");
            log.AppendLine($"  허용 최대 등급: {profile.MaxAllowedPreferability}");

            // Step 3: 비허용 재료 제거
            var allowedStock = FilterStockByProfile(hopperStock, profile, out var removedReasons);
            // allowedStock is a new dictionary holding only the accepted defs with their counts
            // unchanged; hopperStock is left as it was.
            log.AppendLine($"[Step 3] 부적합 재료 제거 후 ({allowedStock.Count}종):");
            foreach (var reason in removedReasons) log.AppendLine($"  제거: {reason}");
            foreach (var kv in allowedStock) log.AppendLine($"  허용: {kv.Key.label} × {kv.Value}");

            // Step 4: 후보 레시피 하드 필터
            var candidates = dispenser.enabledRecipes
                .Where(r => r.researchPrerequisite == null || r.researchPrerequisite.IsFinished)
                .Where(r => r.researchPrerequisites == null ||
                            r.researchPrerequisites.All(rp => rp.IsFinished))
                .Where(r => MeetsPreferabilityLimit(r, profile))
                .Where(r => CanMakeWith(r, allowedStock))
                .OrderByDescending(r => GetPreferabilityTier(r))
                .ToList();

            // Candidates are sorted tier-first, but that order only feeds scoring, which sorts
            // again by score.
            log.AppendLine($"[Step 4] 후보 레시피 ({candidates.Count}개):");
            // The report loop rechecks tier and stock for every enabled recipe but not research,
            // so its candidate lines can differ from the candidates list.
            foreach (var r in dispenser.enabledRecipes)
            {
                bool tier = MeetsPreferabilityLimit(r, profile);
                bool stock = CanMakeWith(r, allowedStock);
                if (!tier || !stock)
                    log.AppendLine($"  제외: {r.ProducedThingDef?.label} (등급초과={!tier}, 재료부족={!stock})");
                else
                    log.AppendLine($"  후보: {r.ProducedThingDef?.label}");
            }

            // With empty hoppers no recipe that needs a positive ingredient count can pass
            // CanMakeWith, so the method returns null and callers must handle that.
            if (candidates.Count == 0)
            {
                log.AppendLine("[결과] 후보 없음 → null 반환");
                Log.Message(log.ToString());
                return null;
            }

            // Step 5: 점수 계산
            log.AppendLine("[Step 5] 스코어링:");
            // Each candidate is scored once, and its detail string is kept alongside the score for
            // the trace.
            var scored = candidates.Select(r =>
            {
                int score = ScoreRecipe(r, profile, allowedStock, out string detail);
                return (Recipe: r, Score: score, Detail: detail);
            }).OrderByDescending(x => x.Score).ToList();

            foreach (var s in scored)
                log.AppendLine($"  {s.Recipe.ProducedThingDef?.label}: {s.Score}점\n    {s.Detail}");

            // scored is non-empty here because an empty candidate list already returned.
            int topScore = scored.First().Score;
            // Every recipe sharing the top score competes equally. For example, with scores 60, 60
            // and 20, one of the two 60-point recipes is picked at random.
            var topTier = scored.Where(x => x.Score == topScore).ToList();
            var selected = topTier.RandomElement();

            // Reading scored.First().Score gives the selected recipe's score because every entry
            // in topTier shares it.
            log.AppendLine($"[결과] ▶ {selected.Recipe.ProducedThingDef?.label} 선정 ({scored.First().Score}점)");
            log.AppendLine($"[KFD] ═══════════════════════════════════════");
            Log.Message(log.ToString());

            return selected.Recipe;
        }

        // ================================================================
        // 재료 필터: 부적합 ThingDef 완전 제거
        // ================================================================
        private static Dictionary<ThingDef, int> FilterStockByProfile(
            Dictionary<ThingDef, int> stock,
            KFDPawnProfile profile,
            out List<string> removedReasons)
        {
            // The rules run in a fixed order and the first one that matches rejects the def, so
            // each removed def records exactly one reason. For example, human meat under a meat
            // ban is logged as a meat ban, since IsMeat is also true for it.
            removedReasons = new List<string>();
            var result = new Dictionary<ThingDef, int>();

            foreach (var kv in stock)
            {
                var td = kv.Key;

                // 육류 금지
                if (profile.EffectiveMeatBanned && td.IsMeat)
                {
                    removedReasons.Add($"{td.label} (육류금지)");
                    continue;
                }
                // 달걀 금지
                if (!profile.EggAllowed && IsEggDef(td))
                {
                    removedReasons.Add($"{td.label} (달걀금지)");
                    continue;
                }
                // 식물성 식재료 금지
                if (!profile.PlantFoodAllowed && IsPlantFoodDef(td))
                {
                    removedReasons.Add($"{td.label} (식물성금지)");
                    continue;
                }
                // 인육 — 식인종이 아니면 제거
                if (td.IsHumanMeat() && !profile.IsCannibal)
                {
                    // Human meat is removed for non-cannibals even when meat is otherwise allowed.
                    removedReasons.Add($"{td.label} (인육, 비식인종)");
                    continue;
                }
                // 곤충고기 — 선호사상 없으면 제거
                if (td.IsInsectMeat() && !profile.PrefersInsectMeat)
                {
                    // Insect meat is removed unless the profile prefers it, whatever the general
                    // meat setting.
                    removedReasons.Add($"{td.label} (곤충고기, 선호사상없음)");
                    continue;
                }

                result[td] = kv.Value;
            }

            return result;
        }

        // 등급 필터: 허용 최대 등급 초과 레시피 하드 필터
        private static bool MeetsPreferabilityLimit(RecipeDef recipe, KFDPawnProfile profile)
        {
            // A recipe whose product has no ingestible block fails here, so non-food recipes never
            // become candidates.
            ThingDef product = recipe.ProducedThingDef;
            if (product?.ingestible == null) return false;
            // Compares positions in the FoodPreferability enum. For example, a cap of MealFine
            // excludes MealLavish products but keeps MealSimple.
            return product.ingestible.preferability <= profile.MaxAllowedPreferability;
        }

        /// <summary>
        /// Any ingestible carrying the AnimalProduct food-type flag that is not meat counts as an
        /// egg, so the test depends on the flag and not on def names.
        /// </summary>
        private static bool IsEggDef(ThingDef td)
        {
            // 달걀 판별: 동물성 산물(AnimalProduct) 중 육류가 아닌 것
            // 명시적 defName 체크보다 FoodType 기반이 더 일반적
            return td.ingestible != null &&
                   (td.ingestible.foodType & FoodTypeFlags.AnimalProduct) != 0 &&
                   !td.IsMeat;
        }

        private static bool IsPlantFoodDef(ThingDef td)
        {
            // Any ingestible whose food type includes the VegetableOrFruit flag counts as plant
            // food.
            return td.ingestible != null &&
                   (td.ingestible.foodType & FoodTypeFlags.VegetableOrFruit) != 0;
        }

        // 스코어 계산: 등급 기본점수 + 성향별 가감 + 재료 선호 보정
        // ================================================================
        private static int ScoreRecipe(RecipeDef recipe, KFDPawnProfile profile,
            Dictionary<ThingDef, int> allowedStock, out string scoreDetail)
        {
            // Worked example for a lavish recipe (tier 2): the base gives 40, a gourmand adds 40,
            // ascetic level 1 subtracts 40, and a lavish ideology adds 30, for a total of 70
            // before ingredient bonuses.
            int score = 0;
            var parts = new List<string>();
            int tier = GetPreferabilityTier(recipe);

            // 기본: 등급 × 20
            int basePts = tier * 20;
            score += basePts;
            parts.Add($"등급({tier})={basePts}");

            // 미식가: 높은 등급 선호
            if (profile.IsGourmand)
            {
                int pts = tier * 20;
                score += pts;
                parts.Add($"미식가={pts}");
            }
            // 금욕: 높은 등급 페널티
            if (profile.AsceticLevel > 0)
            {
                // The penalty scales with the ascetic level. At tier 2 and level 2 it is 80, which
                // outweighs the base 40 for a non-gourmand.
                int pen = tier * 20 * profile.AsceticLevel;
                score -= pen;
                parts.Add($"금욕=-{pen}");
            }
            // 호화로운 식사 사상
            if (profile.LavishPreferredByIdeology && tier == 2)
            {
                score += 30;
                parts.Add($"호화선호=+30");
            }

            // 재료 선호 보정: 레시피 재료 중 가장 선호도 높은 것 기준
            foreach (var ing in recipe.ingredients)
            {
                // For each ingredient slot, the highest-scoring allowed def that the slot's filter
                // accepts supplies one bonus, whatever the quantity. For example, ordinary meat
                // with a meat-preferring ideology adds 25 per slot that accepts it.
                var best = allowedStock.Keys
                    .Where(td => ing.filter.Allows(td))
                    .OrderByDescending(td => GetIngredientPreferenceScore(td, profile))
                    .FirstOrDefault();
                if (best == null) continue;
                int ingScore = GetIngredientPreferenceScore(best, profile);
                // Zero bonuses change nothing and are left out of the detail text.
                if (ingScore != 0) { score += ingScore; parts.Add($"{best.label}={ingScore}"); }
            }

            scoreDetail = string.Join(", ", parts);
            return score;
        }

        private static int ScoreRecipe(RecipeDef recipe, KFDPawnProfile profile,
            Dictionary<ThingDef, int> allowedStock)
        {
            int score = 0;
            int tier = GetPreferabilityTier(recipe);
            score += tier * 20;
            if (profile.IsGourmand) score += tier * 20;
            if (profile.AsceticLevel > 0) score -= tier * 20 * profile.AsceticLevel;
            if (profile.LavishPreferredByIdeology && tier == 2) score += 30;
            foreach (var ing in recipe.ingredients)
            {
                var best = allowedStock.Keys
                    .Where(td => ing.filter.Allows(td))
                    .OrderByDescending(td => GetIngredientPreferenceScore(td, profile))
                    .FirstOrDefault();
                if (best == null) continue;
                score += GetIngredientPreferenceScore(best, profile);
            }
            return score;
        }

        /// <summary>
        /// The order matters: human and insect meat return before the generic meat branch, so they
        /// never receive its +10. Any non-meat def scores 0.
        /// </summary>
        private static int GetIngredientPreferenceScore(ThingDef td, KFDPawnProfile profile)
        {
            if (td.IsHumanMeat()) return profile.IsCannibal ? 50 : 0;
            if (td.IsInsectMeat()) return profile.PrefersInsectMeat ? 40 : 0;
            if (td.IsMeat) return 10 + (profile.MeatPreferredByIdeology || profile.PrefersBlood ? 15 : 0);
            return 0;
        }

        // ================================================================
        // 하드 필터: 식사 제한 심각도에 따라 레시피 완전 제외
        // ================================================================
        private static List<RecipeDef> HardFilter(List<RecipeDef> candidates, KFDPawnProfile profile)
        {
            return candidates.Where(r =>
            {
                ThingDef product = r.ProducedThingDef;
                if (product?.ingestible == null) return false;

                FoodPreferability pref = product.ingestible.preferability;

                // 이 기준을 초과하는 레시피는 예외 없이 완전 제외
                if (pref > profile.MaxAllowedPreferability) return false;

                // 호화로운 식사 금지이면 Lavish 이상 완전 제외
                if (profile.EffectiveLavishBanned && pref >= FoodPreferability.MealLavish) return false;

                // 금욕 레벨 2 이상이면 MealFine 이상 완전 제외
                if (profile.AsceticLevel >= 2 && pref >= FoodPreferability.MealFine) return false;

                // 육류 사용 레시피 완전 제외
                if (profile.EffectiveMeatBanned && RecipeUsesMeat(r)) return false;

                // 달걀 사용 레시피 완전 제외
                if (!profile.EggAllowed && RecipeUsesEgg(r)) return false;

                // 식물성 식재료 레시피 완전 제외
                if (!profile.PlantFoodAllowed && RecipeUsesPlant(r)) return false;

                return true;
            }).ToList();
        }

        // ================================================================
        // 인육/곤충고기 레시피 판별
        // ================================================================
        public static bool RecipeUsesInsectMeat(RecipeDef recipe)
        {
            // Checks what the ingredient filters permit, not what is in stock. A filter that
            // merely allows any insect meat makes this true.
            return recipe.ingredients.Any(ing =>
                ing.filter.AllowedThingDefs.Any(td => td.IsInsectMeat()));
        }

        public static bool RecipeUsesHumanMeat(RecipeDef recipe)
        {
            // Like the insect check, this is true if any ingredient filter permits a humanlike
            // meat def.
            return recipe.ingredients.Any(ing =>
                ing.filter.AllowedThingDefs.Any(td => td.IsHumanMeat()));
        }

        // ================================================================
        // 재료 우선순위 계산
        // ================================================================
        private static int GetIngredientPriority(ThingDef ing, KFDPawnProfile profile)
        {
            int priority = 0;

            // 인육은 식인종만 허용
            if (ing.IsHumanMeat())
                priority += profile.IsCannibal ? 200 : -500;

            // 곤충고기는 선호 사상 있을 때만
            if (ing.IsInsectMeat())
                priority += profile.PrefersInsectMeat ? 150 : -150;

            // 일반 육류: 기본 가점
            if (ing.IsMeat && !ing.IsHumanMeat() && !ing.IsInsectMeat())
                priority += 100;

            return priority;
        }

        private static bool FilterAllowsCategory(ThingFilter filter, ThingCategoryDef cat)
        {
            // A missing category yields false; otherwise one accepted descendant def is enough.
            if (cat == null) return false;
            return cat.DescendantThingDefs.Any(td => filter.Allows(td));
        }

        public static bool RecipeUsesMeat(RecipeDef recipe)
        {
            // A recipe counts as using meat if any ingredient filter accepts any def under the raw
            // meat category.
            return recipe.ingredients.Any(ing =>
                FilterAllowsCategory(ing.filter, ThingCategoryDefOf.MeatRaw));
        }

        public static bool RecipeUsesEgg(RecipeDef recipe)
        {
            // The category is looked up by name and is null if absent. In that case, or when no
            // filter accepts it, the explicit egg list below is checked instead.
            ThingCategoryDef animalProdCat = DefDatabase<ThingCategoryDef>
                .GetNamedSilentFail("AnimalProductRaw");
            if (animalProdCat != null &&
                recipe.ingredients.Any(ing => FilterAllowsCategory(ing.filter, animalProdCat)))
                return true;

            // The array is rebuilt on every call, and entries for missing defs are null and
            // skipped in the check below.
            var eggDefs = new[]
            {
                DefDatabase<ThingDef>.GetNamedSilentFail("EggChickenUnfertilized"),
                DefDatabase<ThingDef>.GetNamedSilentFail("EggChickenFertilized"),
                DefDatabase<ThingDef>.GetNamedSilentFail("EggDuckUnfertilized"),
                DefDatabase<ThingDef>.GetNamedSilentFail("EggDuckFertilized"),
                DefDatabase<ThingDef>.GetNamedSilentFail("EggGooseUnfertilized"),
                DefDatabase<ThingDef>.GetNamedSilentFail("EggGooseFertilized"),
            };
            return recipe.ingredients.Any(ing =>
                eggDefs.Any(eggDef => eggDef != null && ing.filter.Allows(eggDef)));
        }

        public static bool RecipeUsesPlant(RecipeDef recipe)
        {
            // This follows the same two-stage pattern as the egg test: first a named category,
            // then an explicit list of raw plant defs.
            ThingCategoryDef cat = DefDatabase<ThingCategoryDef>
                .GetNamedSilentFail("PlantFoodRaw");
            if (cat != null &&
                recipe.ingredients.Any(ing => FilterAllowsCategory(ing.filter, cat)))
                return true;

            var plantDefs = new[]
            {
                DefDatabase<ThingDef>.GetNamedSilentFail("RawRice"),
                DefDatabase<ThingDef>.GetNamedSilentFail("RawPotatoes"),
                DefDatabase<ThingDef>.GetNamedSilentFail("RawFungus"),
                DefDatabase<ThingDef>.GetNamedSilentFail("RawBerries"),
                DefDatabase<ThingDef>.GetNamedSilentFail("RawAgave"),
            };
            return recipe.ingredients.Any(ing =>
                plantDefs.Any(pd => pd != null && ing.filter.Allows(pd)));
        }

        /// <summary>
        /// Vegetarian here means no meat and no egg; plant ingredients do not affect the result.
        /// </summary>
        public static bool IsVegetarianRecipe(RecipeDef recipe) =>
            !RecipeUsesMeat(recipe) && !RecipeUsesEgg(recipe);

        // ---- 등급 ----
        // MealLavish=2, MealFine=1, 그 외=0
        public static int GetPreferabilityTier(RecipeDef recipe)
        {
            // Maps the product to a tier: MealLavish gives 2 and MealFine gives 1. Any other
            // preferability, or a product without an ingestible block, gives 0.
            ThingDef product = recipe.ProducedThingDef;
            if (product?.ingestible == null) return 0;
            FoodPreferability pref = product.ingestible.preferability;
            if (pref == FoodPreferability.MealLavish) return 2;
            if (pref == FoodPreferability.MealFine)  return 1;
            return 0;
        }

        // ---- 재고 ----
        public static bool CanMakeWith(RecipeDef recipe, Dictionary<ThingDef, int> stock)
        {
            // For each ingredient slot, counts of every stock def its filter accepts are summed
            // and compared with GetBaseCount. What a slot needs is taken from the stock left by
            // earlier slots, so two slots each needing 10 meat fail with 12 meat in stock.
            var left = new Dictionary<ThingDef, int>(stock);
            foreach (IngredientCount req in recipe.ingredients)
            {
                if (!TakeFromStock(req, left)) return false;
            }
            return true;
        }

        private static bool TakeFromStock(IngredientCount req, Dictionary<ThingDef, int> left)
        {
            int needed = (int)Math.Ceiling(req.GetBaseCount());
            foreach (ThingDef def in left.Keys.Where(d => req.filter.Allows(d)).ToList())
            {
                int take = Math.Min(needed, left[def]);
                left[def] -= take;
                needed -= take;
            }
            return needed <= 0;
        }

        public static Dictionary<IngredientCount, bool> GetIngredientStatus(
            RecipeDef recipe, Dictionary<ThingDef, int> stock)
        {
            // Builds a per-slot result with the same taking rule as CanMakeWith. Keys are the
            // recipe's IngredientCount objects.
            var left = new Dictionary<ThingDef, int>(stock);
            return recipe.ingredients.ToDictionary(
                req => req,
                req => TakeFromStock(req, left));
        }

        // ---- 호퍼 재고 ----
        public static Dictionary<ThingDef, int> GetHopperStock(Building_KoreanFoodDispenser dispenser)
        {
            var stock = new Dictionary<ThingDef, int>();
            // Only the orthogonal neighbours that lie inside the map are examined.
            foreach (IntVec3 cell in dispenser.AdjCellsCardinalInBounds)
            {
                List<Thing> things = cell.GetThingList(dispenser.Map);
                // A cell contributes only if it holds a hopper. Its nutrition-giving things are
                // then added by def, so the same def on several hopper cells accumulates.
                if (!things.Any(t => t.IsHopper())) continue;
                foreach (Thing t in things)
                {
                    if (t.def?.IsNutritionGivingIngestible != true) continue;
                    // When the def is not yet present, TryGetValue leaves cur at 0, so the first
                    // stack starts the total.
                    stock.TryGetValue(t.def, out int cur);
                    stock[t.def] = cur + t.stackCount;
                }
            }
            return stock;
        }
    }
}
