/*
 * Draws the dispenser's menu tab as a title over a scrolling stack of cards, one per enabled
 * recipe. Each card shows the dish icon, name and quality tier badge, and the first sentence of
 * the description. Each ingredient is coloured by whether hopper stock covers it, and a diet-fit
 * line is shown for the first spawned free colonist. CalcCardHeight must follow the same row
 * layout that DrawRecipeCard draws, because each card is placed at the running sum of the earlier
 * heights. The scroll content height is learned during layout and kept in viewHeight.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using UnityEngine;

namespace KFD
{
    public class ITab_KFD_Menu : ITab
    {
        /// <summary>
        /// Row sizes shared by CalcCardHeight and DrawRecipeCard, so a change here alters both the
        /// reserved height and the drawn layout.
        /// </summary>
        private const float CARD_PADDING  = 6f;
        private const float CARD_SPACING  = 6f;
        private const float ROW_ICON      = 24f;
        private const float ROW_NAME      = 24f;
        private const float ROW_DESC      = 20f;
        private const float ROW_ING       = 20f;
        private const float ROW_COMPAT    = 20f;
        private const float ROW_GAP       = 3f;
        private const float ING_ICON_SIZE = 18f;

        /// <summary>
        /// Scroll offset and content height persist between frames; viewHeight starts at 1000 until
        /// a layout pass replaces it.
        /// </summary>
        private Vector2 scrollPosition;
        private float   viewHeight;

        private static readonly Vector2 WinSize = new Vector2(420f, 480f);

        /// <summary>
        /// Direct cast: if the selected thing is of another type, it throws InvalidCastException
        /// when the tab draws.
        /// </summary>
        protected Building_KoreanFoodDispenser SelDispenser =>
            (Building_KoreanFoodDispenser)SelThing;

        public ITab_KFD_Menu()
        {
            viewHeight = 1000f;
            size       = WinSize;
            labelKey   = "KFD_TabMenu";
        }

        protected override void FillTab()
        {
            // Contracting WinSize by 10 gives a 400x460 area: the title takes 28 px, the separator
            // sits at 32 and the content starts 38 px down.
            Rect inner = new Rect(0f, 0f, WinSize.x, WinSize.y).ContractedBy(10f);

            Text.Font   = GameFont.Medium;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 28f), "KFD_DietSheet".Translate());
            Text.Font   = GameFont.Small;
            Widgets.DrawLineHorizontal(inner.x, inner.y + 32f, inner.width);

            Rect contentRect = new Rect(inner.x, inner.y + 38f, inner.width, inner.height - 38f);
            DrawMenuContent(contentRect);
        }

        private void DrawMenuContent(Rect rect)
        {
            List<RecipeDef> recipes = SelDispenser.enabledRecipes;
            // With no enabled recipes, a centred gray notice is shown. The anchor and colour are
            // restored before returning, so later GUI drawing is unaffected.
            if (recipes.NullOrEmpty())
            {
                GUI.color = Color.gray;
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(rect, "KFD_NoMenuEnabled".Translate());
                Text.Anchor = TextAnchor.UpperLeft;
                GUI.color = Color.white;
                return;
            }

            Dictionary<ThingDef, int> stock = KFDRecipeDatabase.GetHopperStock(SelDispenser);

            // Diet fit is previewed for the first free colonist spawned on the map. With no map or
            // no such colonist, previewPawn is null and the cards omit the compatibility row.
            Pawn previewPawn = SelDispenser.Map?.mapPawns?.FreeColonistsSpawned
                .FirstOrDefault();

            // 16 px is left for the scrollbar, so with the 400 px inner width the view and each
            // card are 384 px wide.
            Rect viewRect = new Rect(0f, 0f, rect.width - 16f, viewHeight);
            Widgets.BeginScrollView(rect, ref scrollPosition, viewRect);

            float y = 0f;
            foreach (RecipeDef recipe in recipes)
            {
                float cardH = CalcCardHeight(recipe, viewRect.width, previewPawn);
                DrawRecipeCard(new Rect(0f, y, viewRect.width, cardH), recipe, stock, previewPawn);
                y += cardH + CARD_SPACING;
            }

            // The height is only updated during Layout, and it never drops below the visible rect
            // height.
            if (Event.current.type == EventType.Layout)
                viewHeight = Mathf.Max(y, rect.height);

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Mirrors DrawRecipeCard: padding 6, icon row 24+3, description 20+3, 20 per ingredient
        /// line plus 3, an optional compatibility row 20+3, then padding 6. One ingredient line
        /// gives 85, or 108 with the compatibility row.
        /// </summary>
        private float CalcCardHeight(RecipeDef recipe, float cardWidth, Pawn previewPawn)
        {
            float h = CARD_PADDING;
            h += ROW_ICON + ROW_GAP;
            h += ROW_DESC + ROW_GAP;

            int ingLines = CalcIngredientLines(recipe, cardWidth);
            h += ingLines * ROW_ING + ROW_GAP;

            if (previewPawn != null)
            {
                KFDPawnProfile profile = KFDPawnAnalyzer.Analyze(previewPawn);
                string compat = GetCompatibilityLabel(recipe, profile);
                if (!compat.NullOrEmpty())
                    h += ROW_COMPAT + ROW_GAP;
            }

            h += CARD_PADDING;
            return h;
        }

        /// <summary>
        /// Wraps greedily, with each item taking 20 + text width + 10 against a limit of cardWidth
        /// minus 12, the width DrawRecipeCard wraps at. For a 384 card the limit is 372, so items of
        /// 130, 150 and 140 need two lines: 280 fits, but 420 overflows. An empty ingredient list
        /// still counts as one line.
        /// </summary>
        private int CalcIngredientLines(RecipeDef recipe, float cardWidth)
        {
            float cardInner = cardWidth - CARD_PADDING * 2f;
            float lineWidth = 0f;
            int lines = 1;

            // CalcSize measures with the current font, so Tiny must match the drawn labels; Small
            // is restored afterwards.
            Text.Font = GameFont.Tiny;
            foreach (IngredientCount ing in recipe.ingredients)
            {
                string label = $"{ing.Summary} ×{Mathf.CeilToInt(ing.GetBaseCount())}";
                float itemW  = 20f + Text.CalcSize(label).x + 10f;
                // Checking lineWidth > 0 keeps an oversized first item on the current line instead
                // of adding an empty line.
                if (lineWidth + itemW > cardInner && lineWidth > 0f)
                {
                    lines++;
                    lineWidth = 0f;
                }
                lineWidth += itemW;
            }
            Text.Font = GameFont.Small;
            return lines;
        }

        private void DrawRecipeCard(Rect card, RecipeDef recipe,
            Dictionary<ThingDef, int> stock, Pawn previewPawn)
        {
            Dictionary<IngredientCount, bool> status =
                KFDRecipeDatabase.GetIngredientStatus(recipe, stock);
            ThingDef producedThing = recipe.ProducedThingDef;

            Widgets.DrawBoxSolid(card, new Color(0.12f, 0.12f, 0.12f, 0.6f));

            float x      = card.x + CARD_PADDING;
            float width  = card.width - CARD_PADDING * 2f;
            float curY   = card.y + CARD_PADDING;

            Rect iconRect = new Rect(x, curY, ROW_ICON, ROW_ICON);
            if (producedThing != null)
                Widgets.ThingIcon(iconRect, producedThing);

            float nameX     = x + ROW_ICON + 6f;
            // 52 px is reserved on the right for the 50 px tier badge plus a gap.
            float nameWidth = width - ROW_ICON - 6f - 52f;
            Text.Font = GameFont.Small;
            Rect nameRect = new Rect(nameX, curY + 1f, nameWidth, ROW_NAME);
            Widgets.Label(nameRect, producedThing?.label.CapitalizeFirst() ?? recipe.label);

            DrawTierBadge(new Rect(x + width - 50f, curY + 1f, 50f, ROW_NAME), recipe);

            curY += ROW_ICON + ROW_GAP;

            Text.Font  = GameFont.Tiny;
            GUI.color  = Color.gray;
            // Keeps only the text before the first period. A null def or description leaves the
            // row empty.
            string desc = producedThing?.description?.Split('.').FirstOrDefault() ?? "";
            Widgets.Label(new Rect(x, curY, width, ROW_DESC), desc);
            GUI.color  = Color.white;
            curY += ROW_DESC + ROW_GAP;

            Text.Font = GameFont.Tiny;
            float lineX = 0f;
            float lineY = curY;

            foreach (KeyValuePair<IngredientCount, bool> kvp in status)
            {
                IngredientCount req = kvp.Key;
                bool hasEnough      = kvp.Value;

                // The icon is the first def the filter allows; if the filter allows none, a gray
                // square is drawn.
                ThingDef displayDef = req.filter.AllowedThingDefs.FirstOrDefault();
                string   label      = $"{req.Summary} ×{Mathf.CeilToInt(req.GetBaseCount())}";
                float    textW      = Text.CalcSize(label).x;
                float    itemW      = 20f + textW + 10f;

                if (lineX + itemW > width && lineX > 0f)
                {
                    lineX  = 0f;
                    lineY += ROW_ING;
                }

                Rect iconR = new Rect(x + lineX, lineY, ING_ICON_SIZE, ING_ICON_SIZE);
                if (displayDef != null)
                    Widgets.ThingIcon(iconR, displayDef);
                else
                    Widgets.DrawRectFast(iconR.ContractedBy(3f), Color.gray);

                GUI.color = hasEnough ? COLOR_HAVE : COLOR_MISSING;
                Widgets.Label(new Rect(x + lineX + ING_ICON_SIZE + 2f, lineY + 1f, textW, ING_ICON_SIZE), label);
                GUI.color = Color.white;

                lineX += itemW;
            }

            // Advances by CalcIngredientLines at the same width that CalcCardHeight used, so the
            // following rows stay within the reserved height.
            int ingLines = CalcIngredientLines(recipe, card.width);
            curY += ingLines * ROW_ING + ROW_GAP;

            if (previewPawn != null)
            {
                KFDPawnProfile profile = KFDPawnAnalyzer.Analyze(previewPawn);
                string compat = GetCompatibilityLabel(recipe, profile);
                if (!compat.NullOrEmpty())
                {
                    Text.Font = GameFont.Tiny;
                    GUI.color = COLOR_IDEO;
                    Widgets.Label(new Rect(x, curY, width, ROW_COMPAT), compat);
                    GUI.color = Color.white;
                    curY += ROW_COMPAT + ROW_GAP;
                }
            }

            Text.Font = GameFont.Small;
            Widgets.DrawLineHorizontal(card.x, card.yMax + CARD_SPACING / 2f, card.width);
        }

        /// <summary>
        /// Collects diet tags joined by two spaces. Vegetarian fit needs meat to be banned and the
        /// recipe to have no meat. Meat fit needs an ideology that wants meat and a meat recipe.
        /// Gourmand needs tier 1 or 2, and lavish ideology needs tier 2. An empty result means both
        /// callers skip the row.
        /// </summary>
        private static string GetCompatibilityLabel(RecipeDef recipe, KFDPawnProfile profile)
        {
            List<string> labels = new List<string>();

            if (profile.EffectiveMeatBanned && !KFDRecipeDatabase.RecipeUsesMeat(recipe))
                labels.Add("KFD_CompatVeg".Translate());

            if (profile.MeatPreferredByIdeology && KFDRecipeDatabase.RecipeUsesMeat(recipe))
                labels.Add("KFD_CompatMeat".Translate());

            if (profile.IsGourmand && KFDRecipeDatabase.GetPreferabilityTier(recipe) >= 1)
                labels.Add("KFD_CompatGourmand".Translate());

            if (profile.LavishPreferredByIdeology &&
                KFDRecipeDatabase.GetPreferabilityTier(recipe) == 2)
                labels.Add("KFD_CompatIdeoLavish".Translate());

            return labels.Count > 0 ? string.Join("  ", labels) : "";
        }

        private static void DrawTierBadge(Rect r, RecipeDef recipe)
        {
            // Tier 2 is lavish and tier 1 is fine; any other value gets the gray normal badge.
            int tier = KFDRecipeDatabase.GetPreferabilityTier(recipe);
            string label;
            Color  color;

            switch (tier)
            {
                case 2:
                    label = "KFD_TierLavish".Translate();
                    color = COLOR_TIER_LAVISH;
                    break;
                case 1:
                    label = "KFD_TierFine".Translate();
                    color = COLOR_TIER_FINE;
                    break;
                default:
                    label = "KFD_TierNormal".Translate();
                    color = Color.gray;
                    break;
            }

            GUI.color  = color;
            Text.Font  = GameFont.Tiny;
            Widgets.Label(r, label);
            Text.Font  = GameFont.Small;
            GUI.color  = Color.white;
        }

        private static readonly Color COLOR_HAVE       = new Color(0.3f, 1f, 0.3f, 1f);
        private static readonly Color COLOR_MISSING    = new Color(1f, 0.3f, 0.3f, 1f);
        private static readonly Color COLOR_IDEO       = new Color(0.6f, 0.8f, 1f, 1f);
        private static readonly Color COLOR_TIER_FINE  = new Color(0.9f, 0.85f, 0.5f);
        private static readonly Color COLOR_TIER_LAVISH = new Color(1f, 0.7f, 0.2f);
    }
}
