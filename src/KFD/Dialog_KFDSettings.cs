/*
 * Draws a three-panel settings window for one dispenser and edits that dispenser's enabled-recipe
 * list directly. The constructor loads the built-in recipes from KFDRecipeDatabase, adds any
 * enabled recipe missing from them, reads hopper stock and lists the spawned free colonists.
 * DoWindowContents runs every GUI frame: it refreshes the stock about once a second of game time,
 * then splits the window into header, footer and left, middle and right panels. The left grid
 * filters recipes by tab and toggles them in the enabled list, the middle panel lists and removes
 * enabled recipes, and the right panel shows each colonist's diet profile from KFDPawnAnalyzer.
 * The float menu adds outside recipes to both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.Sound;
using UnityEngine;

namespace KFD
{
    public class Dialog_KFDSettings : Window
    {
        /// <summary>
        /// Tabs of the left grid: All shows every recipe, Normal, Fine and Lavish match database
        /// tiers 0, 1 and 2, and External shows only recipes absent from
        /// KFDRecipeDatabase.AllRecipes.
        /// </summary>
        private enum RecipeTab
        {
            All,
            Normal,
            Fine,
            Lavish,
            External
        }

        private static readonly Color COLOR_SELECTED = new Color(0.3f, 0.6f, 1f, 0.2f);
        private static readonly Color COLOR_HAVE = new Color(0.3f, 1f, 0.3f, 1f);
        private static readonly Color COLOR_MISSING = new Color(1f, 0.3f, 0.3f, 1f);
        private static readonly Color COLOR_BANNED = new Color(0.6f, 0.3f, 0.3f, 0.3f);
        private static readonly Color COLOR_TIER_FINE = new Color(0.9f, 0.85f, 0.5f);
        private static readonly Color COLOR_TIER_LAVISH = new Color(1f, 0.7f, 0.2f);
        private static readonly Color COLOR_IDEO = new Color(0.6f, 0.8f, 1f);

        private const float HEADER_HEIGHT = 40f;
        private const float FOOTER_HEIGHT = 80f;
        private const float PADDING = 10f;
        private const float TAB_HEIGHT = 30f;
        private const float CARD_WIDTH = 150f;
        private const float CARD_HEIGHT = 250f;
        /// <summary>
        /// Source of the enabled-recipe list and of hopper stock; used on every stock refresh.
        /// </summary>
        private readonly Building_KoreanFoodDispenser _dispenser;
        /// <summary>
        /// Recipes the grid can show: the database recipes plus outside recipes already enabled or
        /// added through the float menu.
        /// </summary>
        private List<RecipeDef> _allRecipes;
        /// <summary>
        /// The list object read from dispenser.enabledRecipes. The grid, middle panel and float
        /// menu add and remove on this object and never make a copy.
        /// </summary>
        private List<RecipeDef> _enabledRecipes;
        /// <summary>
        /// Counts by item def, replaced on each RefreshStock and read by the footer and the
        /// ingredient colouring.
        /// </summary>
        private Dictionary<ThingDef, int> _hopperStock;
        /// <summary>
        /// Game tick of the last stock read, compared with TicksGame to space out refreshes.
        /// </summary>
        private int _stockRefreshTick = 0;
        private Vector2 _leftScroll;
        private Vector2 _midScroll;
        private Vector2 _rightScroll;
        /// <summary>
        /// Captured once at construction, so colonists who arrive or leave while the window is open
        /// are not reflected.
        /// </summary>
        private List<Pawn> _colonists;
        private Pawn _previewPawn;
        private RecipeTab _currentTab = RecipeTab.All;

        public IReadOnlyList<RecipeDef> EnabledRecipes => _enabledRecipes;
        public override Vector2 InitialSize => new Vector2(1200f, 720f);

        public Dialog_KFDSettings(Building_KoreanFoodDispenser dispenser)
        {
            _dispenser = dispenser;
            // ToList gives the dialog its own list, so adding outside recipes to the grid does not
            // change the database collection.
            _allRecipes = KFDRecipeDatabase.AllRecipes.ToList();
            _enabledRecipes = dispenser.enabledRecipes;

            // Puts previously enabled outside recipes into the grid, or they could not be seen or
            // removed from it. FilterRecipe then shows them under External.
            foreach (var r in _enabledRecipes)
            {
                if (!_allRecipes.Contains(r)) _allRecipes.Add(r);
            }

            doCloseX = true;
            draggable = true;
            resizeable = true;

            RefreshStock();
            // Each step is null-conditional, so a dispenser with no map yields an empty colonist
            // list and the right panel draws no rows.
            _colonists = dispenser.Map?.mapPawns?.FreeColonistsSpawned?.ToList() ?? new List<Pawn>();
            _previewPawn = _colonists.FirstOrDefault();
        }

        public override void DoWindowContents(Rect inRect)
        {
            // Interval is in game ticks, so it follows game time rather than frame rate. A gap
            // above 60 ticks triggers a re-read.
            if (Find.TickManager.TicksGame - _stockRefreshTick > 60) RefreshStock();

            var headerRect = new Rect(inRect.x, inRect.y, inRect.width, HEADER_HEIGHT);
            DrawHeader(headerRect);

            float footerY = inRect.yMax - FOOTER_HEIGHT;
            Widgets.DrawLineHorizontal(inRect.x, footerY, inRect.width);

            // Footer is inset by PADDING on each side, hence the 20 removed from the width; the
            // 6-pixel offset keeps it clear of the divider line.
            var footerRect = new Rect(inRect.x + PADDING, footerY + 6f, inRect.width - 20f, FOOTER_HEIGHT - 6f);
            DrawFooter(footerRect);

            // Height leaves out the header, the PADDING gap under it and another gap above the
            // footer line.
            var mainRect = new Rect(inRect.x, inRect.y + HEADER_HEIGHT + PADDING, 
                inRect.width, footerY - inRect.y - HEADER_HEIGHT - 20f);

            // Subtracts two 10-pixel gaps between the three panels. Example: width 1166 gives
            // 1146, split 687.6, 229.2 and 229.2.
            float totalWidth = mainRect.width - 20f;
            float leftW = totalWidth * 0.6f;
            float midW = totalWidth * 0.2f;
            float rightW = totalWidth * 0.2f;

            var leftRect = new Rect(mainRect.x, mainRect.y, leftW, mainRect.height);
            var midRect = new Rect(leftRect.xMax + PADDING, mainRect.y, midW, mainRect.height);
            var rightRect = new Rect(midRect.xMax + PADDING, mainRect.y, rightW, mainRect.height);

            DrawLeftPanel(leftRect);
            DrawMiddlePanel(midRect);
            DrawRightPanel(rightRect);
        }

        private void DrawHeader(Rect rect)
        {
            Text.Font = GameFont.Medium;
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(rect, "KFD_DialogTitle".Translate());
            // Text.Font and Text.Anchor are shared IMGUI state, so they are restored here or every
            // later label would be drawn medium and centred.
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;

            Widgets.DrawLineHorizontal(rect.x, rect.yMax, rect.width);
        }

        private void DrawFooter(Rect rect)
        {
            Text.Anchor = TextAnchor.UpperLeft;
            Widgets.Label(new Rect(rect.x, rect.y + 4, 80, 24), "KFD_HopperStock".Translate());

            // Nothing to list, so one label replaces the icon chips.
            if (_hopperStock.Count == 0)
            {
                Widgets.Label(new Rect(rect.x + 80, rect.y + 4, rect.width - 80, 24), "KFD_HopperEmpty".Translate());
                return;
            }

            float x = rect.x + 80;
            float y = rect.y;
            float iconSize = 24f;
            float rowHeight = 28f;

            // Largest stocks come first. Each chip is icon, 4-pixel gap, text and 16-pixel
            // spacing.
            foreach (var kvp in _hopperStock.OrderByDescending(kv => kv.Value))
            {
                string text = $"{kvp.Key.label} x{kvp.Value}";
                float textWidth = Text.CalcSize(text).x;
                float totalItemWidth = iconSize + 4 + textWidth + 16;

                // Wraps to a new 28-pixel row at the same 80-pixel indent when the chip would pass
                // the right edge. Rows are not limited to the footer height.
                if (x + totalItemWidth > rect.xMax)
                {
                    x = rect.x + 80;
                    y += rowHeight;
                }

                var iconRect = new Rect(x, y + 2, iconSize, iconSize);
                Widgets.ThingIcon(iconRect, kvp.Key);
                Widgets.Label(new Rect(iconRect.xMax + 4, y + 4, textWidth, 24), text);

                x += totalItemWidth;
            }
        }

        private void DrawLeftPanel(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            var innerRect = rect.ContractedBy(4f);

            // The tab strip stops CARD_WIDTH short of the right edge to leave room for the
            // 140-wide external-recipe button.
            var tabsRect = new Rect(innerRect.x, innerRect.y, innerRect.width - CARD_WIDTH, TAB_HEIGHT);
            DrawTabs(tabsRect);

            var externalBtnRect = new Rect(innerRect.xMax - 140f, innerRect.y, 140f, TAB_HEIGHT);
            if (Widgets.ButtonText(externalBtnRect, "KFD_BtnAddExternal".Translate()))
                OpenExternalRecipeMenu();

            var gridRect = new Rect(innerRect.x, innerRect.y + TAB_HEIGHT + 5f, 
                innerRect.width, innerRect.height - TAB_HEIGHT - 5f);

            // Recomputed every frame: filtered by the current tab, grouped by tier and then sorted
            // by meal name, with the recipe label when there is no product.
            var recipesInView = _allRecipes
                .Where(r => FilterRecipe(r))
                .OrderBy(r => KFDRecipeDatabase.GetPreferabilityTier(r))
                .ThenBy(r => r.ProducedThingDef?.label ?? r.label)
                .ToList();

            float scrollbarWidth = 16f;
            float gridPadding = 8f;
            float scrollPadding = 4f;
            // Counts how many cards fit. The extra gridPadding in the numerator is there because n
            // cards need only n-1 gaps. Example: width 679.6 gives (679.6-16-8+8)/158 = 4.2, so 4
            // columns.
            int maxCols = Mathf.FloorToInt((gridRect.width - scrollbarWidth - scrollPadding * 2f + gridPadding) / (CARD_WIDTH + gridPadding));
            // A very narrow panel would give 0 columns and a division by zero below, so at least
            // one column is kept.
            if (maxCols < 1) maxCols = 1;
            // Spreads the leftover width over the cards, so they may be wider than CARD_WIDTH.
            // Example: (679.6-16-8-24)/4 = 157.9 each.
            float effectiveCardWidth = (gridRect.width - scrollbarWidth - scrollPadding * 2f - gridPadding * (maxCols - 1)) / maxCols;

            int rowCount = Mathf.CeilToInt((float)recipesInView.Count / maxCols);
            // Example: 9 recipes in 4 columns make 3 rows, so 3*(250+8) = 774 pixels of scrollable
            // height.
            float viewHeight = (rowCount * (CARD_HEIGHT + gridPadding));

            var viewRect = new Rect(0f, 0f, gridRect.width - scrollbarWidth, viewHeight);

            Widgets.BeginScrollView(gridRect, ref _leftScroll, viewRect);

            for (int i = 0; i < recipesInView.Count; i++)
            {
                int col = i % maxCols;
                int row = i / maxCols;
                // Positions are relative to the scroll view, so x starts at scrollPadding and y at
                // 0, not at gridRect.
                var cardRect = new Rect(
                    scrollPadding + col * (effectiveCardWidth + gridPadding),
                    row * (CARD_HEIGHT + gridPadding),
                    effectiveCardWidth,
                    CARD_HEIGHT);

                DrawRecipeGridCard(cardRect, recipesInView[i]);
            }

            Widgets.EndScrollView();
        }

        private void DrawTabs(Rect rect)
        {
            // Five equal tabs; the tabs and labels arrays below must stay in the same order.
            float tabWidth = rect.width / 5f;
            RecipeTab[] tabs = { RecipeTab.All, RecipeTab.Normal, RecipeTab.Fine, RecipeTab.Lavish, RecipeTab.External };
            string[] labels = { "KFD_TabAll", "KFD_TabNormal", "KFD_TabFine", "KFD_TabLavish", "KFD_TabExternal" };

            for (int i = 0; i < tabs.Length; i++)
            {
                var tabRect = new Rect(rect.x + tabWidth * i, rect.y, tabWidth, rect.height);
                bool selected = _currentTab == tabs[i];

                if (selected)
                    Widgets.DrawHighlightSelected(tabRect);
                else if (Mouse.IsOver(tabRect))
                    Widgets.DrawHighlight(tabRect);

                // The click is tested before the label is drawn, so the new tab takes effect from
                // the next frame's highlight.
                if (Widgets.ButtonInvisible(tabRect)) _currentTab = tabs[i];
                Text.Anchor = TextAnchor.MiddleCenter;
                Widgets.Label(tabRect, labels[i].Translate());
                Text.Anchor = TextAnchor.UpperLeft;

                Widgets.DrawLineVertical(tabRect.xMax, tabRect.y, tabRect.height);
            }

            Widgets.DrawLineHorizontal(rect.x, rect.yMax, rect.width);
        }

        private bool FilterRecipe(RecipeDef r)
        {
            // All skips the database lookup and also shows recipes whose tier is outside 0 to 2.
            if (_currentTab == RecipeTab.All) return true;

            // External means the recipe is not in the database itself, not just not in
            // _allRecipes. Outside recipes are then kept out of the tier tabs.
            bool isExternal = !KFDRecipeDatabase.AllRecipes.Contains(r);
            if (_currentTab == RecipeTab.External) return isExternal;
            if (isExternal) return false;

            int tier = KFDRecipeDatabase.GetPreferabilityTier(r);
            if (_currentTab == RecipeTab.Normal && tier == 0) return true;
            if (_currentTab == RecipeTab.Fine && tier == 1) return true;
            if (_currentTab == RecipeTab.Lavish && tier == 2) return true;

            // A built-in recipe whose tier is not 0, 1 or 2 only appears under All.
            return false;
        }

        private void DrawRecipeGridCard(Rect rect, RecipeDef recipe)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.12f, 0.12f, 0.12f, 0.6f));
            Widgets.DrawHighlightIfMouseover(rect);

            string mealLabel = recipe.ProducedThingDef?.label ?? recipe.label;
            // Decides whether the bottom button removes or adds. This keeps Add from putting the
            // same recipe in twice.
            bool isSelected = _enabledRecipes.Contains(recipe);

            var iconRect = new Rect(rect.x + (rect.width - 64f) / 2f, rect.y + PADDING, 64f, 64f);
            if (recipe.ProducedThingDef != null)
                Widgets.ThingIcon(iconRect, recipe.ProducedThingDef, null, null);

            DrawTierBadge(new Rect(rect.x + 4f, rect.y + 4f, 56f, 22f), recipe);

            var infoBtnRect = new Rect(rect.xMax - 26f, rect.y + 4f, 22f, 22f);
            // Opens a message box with the full description, where the tooltip below only shows it
            // on hover.
            if (Widgets.ButtonText(infoBtnRect, "?"))
            {
                // Prefers the product's description, then the recipe's, then a translated
                // placeholder.
                string desc = recipe.ProducedThingDef?.description ?? recipe.description ?? "KFD_NoDescription".Translate();
                Find.WindowStack.Add(new Dialog_MessageBox($"<b>{mealLabel}</b>\n\n{desc}"));
            }

            string tooltipDesc = recipe.ProducedThingDef?.description ?? recipe.description ?? "KFD_NoDescription".Translate();
            // shortHash is the tooltip id, so each recipe's tooltip is tracked separately across
            // frames.
            TooltipHandler.TipRegion(rect, () => $"{mealLabel}\n\n{tooltipDesc}", recipe.shortHash);

            Text.Font = GameFont.Small;
            Text.Anchor = TextAnchor.UpperCenter;
            var nameRect = new Rect(rect.x + 4f, iconRect.yMax + 5f, rect.width - 8f, 40f);
            Widgets.Label(nameRect, mealLabel);
            Text.Anchor = TextAnchor.UpperLeft;
            // Tiny font stays set for the short description and ingredient counts and is switched
            // back to Small before the button.
            Text.Font = GameFont.Tiny;

            GUI.color = Color.white;
            var descRect = new Rect(rect.x + 4f, nameRect.yMax, rect.width - 8f, 48f);
            // Takes the text up to the first period as a one-sentence summary. It is empty when
            // the product has no description.
            string shortDesc = recipe.ProducedThingDef?.description?.Split('.').FirstOrDefault() ?? "";
            Widgets.Label(descRect, shortDesc);

            GUI.color = Color.white;
            float ingY = descRect.yMax + 2f;
            float ingX = rect.x + 6f;

            // Gives each ingredient with a flag for whether the current stock covers it. The flag
            // sets green or red below.
            var statusLines = KFDRecipeDatabase.GetIngredientStatus(recipe, _hopperStock);
            foreach (var kvp in statusLines)
            {
                var ingredient = kvp.Key;
                bool haveEnough = kvp.Value;

                // The icon is only the first allowed item of the ingredient filter. An empty
                // filter draws a grey square.
                var itemDef = ingredient.filter.AllowedThingDefs.FirstOrDefault();
                var iconR = new Rect(ingX, ingY, 20f, 20f);
                if (itemDef != null)
                    Widgets.ThingIcon(iconR, itemDef, null, null);
                else
                    Widgets.DrawRectFast(iconR, Color.gray);

                GUI.color = haveEnough ? COLOR_HAVE : COLOR_MISSING;
                // The base count is rounded up, so a requirement of 0.5 shows as x1.
                string text = $"x{Mathf.CeilToInt(ingredient.GetBaseCount())}";
                float textW = Text.CalcSize(text).x;
                Widgets.Label(new Rect(iconR.xMax + 2f, ingY + 2f, textW, 20f), text);
                GUI.color = Color.white;

                // Moves past icon, text and a 6-pixel gap. TAB_HEIGHT is reused as a 30-pixel
                // right margin for wrapping to a new 22-pixel line.
                ingX += 22f + textW + 6f;
                if (ingX > rect.xMax - TAB_HEIGHT)
                {
                    ingX = rect.x + 6f;
                    ingY += 22f;
                }
            }

            Text.Font = GameFont.Small;
            var btnRect = new Rect(rect.x + PADDING, rect.yMax - 35f, rect.width - 20f, 28f);
            if (isSelected)
            {
                GUI.color = new Color(1f, 0.5f, 0.5f);
                if (Widgets.ButtonText(btnRect, "KFD_BtnRemove".Translate()))
                {
                    // Removing changes which button the card shows from the next frame on.
                    _enabledRecipes.Remove(recipe);
                    SoundDefOf.Tick_Low.PlayOneShotOnCamera();
                }
                GUI.color = Color.white;
            }
            else
            {
                if (Widgets.ButtonText(btnRect, "KFD_BtnAdd".Translate()))
                {
                    // Only reached when the recipe is not already enabled, as checked for
                    // isSelected.
                    _enabledRecipes.Add(recipe);
                    SoundDefOf.Tick_High.PlayOneShotOnCamera();
                }
            }

            Widgets.DrawBox(rect);
        }

        private void DrawMiddlePanel(Rect rect)
        {
            Widgets.DrawMenuSection(rect);
            var innerRect = rect.ContractedBy(4f);

            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(innerRect.x, innerRect.y, innerRect.width, 24f), "KFD_ActiveMenu".Translate());
            Widgets.DrawLineHorizontal(innerRect.x, innerRect.y + 24f, innerRect.width);

            // With nothing enabled, a grey centred hint is drawn and the scroll view is skipped.
            // Font and anchor are reset before returning.
            if (_enabledRecipes.Count == 0)
            {
                Text.Anchor = TextAnchor.MiddleCenter;
                GUI.color = Color.grey;
                Widgets.Label(new Rect(innerRect.x, innerRect.y + TAB_HEIGHT, innerRect.width, innerRect.height - TAB_HEIGHT), "KFD_ActiveMenuEmpty".Translate());
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                return;
            }

            var listRect = new Rect(innerRect.x, innerRect.y + TAB_HEIGHT, innerRect.width, innerRect.height - TAB_HEIGHT);
            float itemH = TAB_HEIGHT;
            // Each row is TAB_HEIGHT tall, so the content height is the count times 30. 16 pixels
            // are left for the scrollbar.
            var viewRect = new Rect(0f, 0f, listRect.width - 16f, _enabledRecipes.Count * itemH);

            Widgets.BeginScrollView(listRect, ref _midScroll, viewRect);
            float curY = 0f;

            // Iterates over a snapshot, because the delete button removes from _enabledRecipes
            // inside this loop and changing the list during enumeration would throw.
            foreach (var recipe in _enabledRecipes.ToList())
            {
                var rowRect = new Rect(0f, curY, viewRect.width, itemH);
                Widgets.DrawHighlightIfMouseover(rowRect);

                if (recipe.ProducedThingDef != null)
                    Widgets.ThingIcon(new Rect(rowRect.x + 2f, rowRect.y + 2f, 26f, 26f), recipe.ProducedThingDef);

                var nameRect = new Rect(rowRect.x + 32f, rowRect.y + 4f, rowRect.width - 60f, 22f);
                Widgets.Label(nameRect, recipe.ProducedThingDef?.label ?? recipe.label);

                // Sits at the right end of the row in scroll-view coordinates, next to the name,
                // which leaves 60 pixels for icon and button.
                var deleteRect = new Rect(rowRect.width - 24f, rowRect.y + 3f, 24f, 24f);
                if (Widgets.ButtonImage(deleteRect, Widgets.CheckboxOffTex))
                {
                    _enabledRecipes.Remove(recipe);
                    SoundDefOf.Tick_Low.PlayOneShotOnCamera();
                }

                curY += itemH;
            }

            Widgets.EndScrollView();
        }

        private void DrawRightPanel(Rect rect)
        {
            // Shifted 5 pixels right, which adds to the layout gap between the middle and right
            // panels.
            var dietRect = new Rect(rect.x + 5f, rect.y, rect.width - 5f, rect.height);
            Widgets.DrawMenuSection(dietRect);
            var innerRect = dietRect.ContractedBy(4f);

            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(innerRect.x, innerRect.y, innerRect.width, 24f), "KFD_ColonistDietInfo".Translate());
            Widgets.DrawLineHorizontal(innerRect.x, innerRect.y + 24f, innerRect.width);

            var listRect = new Rect(innerRect.x, innerRect.y + TAB_HEIGHT, innerRect.width, innerRect.height - TAB_HEIGHT);
            float rowH = 68f;
            float gap = 4f;
            // Each colonist takes a 68-pixel row plus a 4-pixel gap.
            var viewRect = new Rect(0f, 0f, listRect.width - 16f, _colonists.Count * (rowH + gap));

            Widgets.BeginScrollView(listRect, ref _rightScroll, viewRect);
            float curY = 0f;

            foreach (var p in _colonists)
            {
                var row = new Rect(0f, curY, viewRect.width, rowH);
                Widgets.DrawBoxSolid(row, new Color(0.12f, 0.12f, 0.12f, 0.5f));
                Widgets.DrawHighlightIfMouseover(row);
                Widgets.DrawBox(row);

                var portraitR = new Rect(row.x + 4f, row.y + 6f, 56f, 56f);
                // Requests a 56-by-56 south-facing portrait from the game's portrait cache on each
                // frame.
                var tex = PortraitsCache.Get(p, new Vector2(56f, 56f), Rot4.South, default, 1f, true, true, true);
                GUI.DrawTexture(portraitR, tex);

                Widgets.Label(new Rect(portraitR.xMax + 8f, row.y + 6f, row.width - 100f, 22f), p.Name.ToStringShort);

                // The profile is recomputed for every colonist on every frame. The tooltip closure
                // below captures this result.
                var profile = KFDPawnAnalyzer.Analyze(p);
                var tags = new List<string>();
                // Vegan takes precedence: a pawn who is both only gets the vegan tag.
                if (profile.EffectiveVegan) tags.Add("KFD_DietTagVegan".Translate());
                else if (profile.EffectiveVegetarian) tags.Add("KFD_DietTagVegetarian".Translate());
                if (profile.IsGourmand) tags.Add("KFD_DietTagGourmand".Translate());
                if (profile.IsCannibal) tags.Add("KFD_DietTagCannibal".Translate());
                if (profile.PrefersBlood) tags.Add("KFD_DietTagBlood".Translate());
                if (profile.PrefersInsectMeat) tags.Add("KFD_DietTagInsectMeat".Translate());
                if (profile.MeatPreferredByIdeology) tags.Add("KFD_DietTagMeatIdeo".Translate());
                if (profile.EffectiveLavishBanned) tags.Add("KFD_DietTagLavishBanned".Translate());
                if (profile.MeatProhibitedBySlaughter) tags.Add("KFD_DietTagSlaughterBanned".Translate());
                // The ascetic tag carries the level as a translation argument.
                if (profile.AsceticLevel > 0) tags.Add("KFD_DietTagAscetic".Translate(profile.AsceticLevel));

                GUI.color = COLOR_IDEO;
                Text.Font = GameFont.Tiny;
                // Tags are stacked one per line in a 36-pixel box. A translated placeholder is
                // used when there are none.
                string tagsText = tags.Count > 0 ? string.Join("\n", tags) : "KFD_NoSpecialDiet".Translate().ToString();
                Widgets.Label(new Rect(portraitR.xMax + 8f, row.y + 28f, row.width - portraitR.width - 12f, 36f), tagsText);
                Text.Font = GameFont.Small;
                GUI.color = Color.white;

                var infoBtnRect = new Rect(row.xMax - 28f, row.y + 4f, 24f, 24f);
                if (Widgets.ButtonImage(infoBtnRect, TexButton.Info))
                    Find.WindowStack.Add(new Dialog_InfoCard(p));

                // Multiplying the pawn id by 251 gives each row its own tooltip id, separate from
                // the recipe cards' shortHash ids.
                TooltipHandler.TipRegion(row, () => GetPawnDietTooltip(p, profile), p.thingIDNumber * 251);

                curY += rowH + gap;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Builds the hover text line by line from a profile already computed by DrawRightPanel, so
        /// it does not analyse the pawn again.
        /// </summary>
        private string GetPawnDietTooltip(Pawn p, KFDPawnProfile profile)
        {
            // Priority is banned, then preferred by ideology, then allowed. A ban hides a
            // preference. The same order is used for lavish meals on the next statement.
            string meatStatus = profile.EffectiveMeatBanned ? "KFD_TooltipStatusBanned".Translate() :
                                profile.MeatPreferredByIdeology ? "KFD_TooltipStatusPreferred".Translate() : "KFD_TooltipStatusAllowed".Translate();
            string lavishStatus = profile.EffectiveLavishBanned ? "KFD_TooltipStatusBanned".Translate() :
                                  profile.LavishPreferredByIdeology ? "KFD_TooltipStatusPreferred".Translate() : "KFD_TooltipStatusAllowed".Translate();

            string tooltip = "KFD_TooltipHeader".Translate(p.Name.ToStringShort) + "\n\n";
            // The ideology line needs both the Ideology content active and the pawn to have an
            // ideo.
            if (ModsConfig.IdeologyActive && p.Ideo != null)
                tooltip += "KFD_TooltipIdeo".Translate(p.Ideo.name) + "\n";
            tooltip += "KFD_TooltipMeatStatus".Translate(meatStatus) + "\n";
            tooltip += "KFD_TooltipLavishStatus".Translate(lavishStatus) + "\n";
            // The maximum preferability is passed as an explicit argument array.
            tooltip += "KFD_TooltipMaxPreferability".Translate(new object[] { profile.MaxAllowedPreferability }) + "\n";

            if (profile.AsceticLevel > 0)
                tooltip += "KFD_TooltipAscetic".Translate(profile.AsceticLevel) + "\n";
            if (profile.IsGourmand)
                tooltip += "KFD_TooltipGourmand".Translate() + "\n";
            if (profile.PrefersBlood)
                tooltip += "KFD_TooltipBlood".Translate() + "\n";

            return tooltip;
        }

        private void OpenExternalRecipeMenu()
        {
            var options = new List<FloatMenuOption>();
            // Offers only recipes whose product is a nutrition-giving ingestible and that the grid
            // does not already hold, sorted by recipe label but shown by product label.
            var filtered = DefDatabase<RecipeDef>.AllDefsListForReading
                .Where(r => r.ProducedThingDef != null && r.ProducedThingDef.IsNutritionGivingIngestible && !_allRecipes.Contains(r))
                .OrderBy(r => r.label);

            foreach (var recipe in filtered)
            {
                options.Add(new FloatMenuOption(recipe.ProducedThingDef.label.CapitalizeFirst(), () =>
                {
                    // Choosing an option adds the recipe to the grid and enables it at once, then
                    // switches to External, where FilterRecipe will list it.
                    _allRecipes.Add(recipe);
                    _enabledRecipes.Add(recipe);
                    _currentTab = RecipeTab.External;
                }));
            }

            // With no choices, a single option with no action is shown so the menu still opens.
            if (options.Count == 0) options.Add(new FloatMenuOption("KFD_NoExternalRecipes".Translate(), null));
            Find.WindowStack.Add(new FloatMenu(options));
        }

        private void RefreshStock()
        {
            // Replaces the dictionary instead of updating it, and resets the tick used by the
            // 60-tick check in DoWindowContents.
            _hopperStock = KFDRecipeDatabase.GetHopperStock(_dispenser);
            _stockRefreshTick = Find.TickManager.TicksGame;
        }

        /// <summary>
        /// Static because it only reads the database and the colour constants. Any tier other than
        /// 1 or 2 is drawn as a grey Normal badge.
        /// </summary>
        private static void DrawTierBadge(Rect r, RecipeDef recipe)
        {
            int tier = KFDRecipeDatabase.GetPreferabilityTier(recipe);
            string label = tier switch { 2 => "KFD_TierLavish".Translate(), 1 => "KFD_TierFine".Translate(), _ => "KFD_TierNormal".Translate() };
            Color color = tier switch { 2 => COLOR_TIER_LAVISH, 1 => COLOR_TIER_FINE, _ => Color.gray };

            GUI.color = color;
            Text.Font = GameFont.Tiny;
            Widgets.Label(r, label);
            Text.Font = GameFont.Small;
            GUI.color = Color.white;
        }
    }
}
