/*
 * Serves Korean meals from a dispenser building: for each request it picks a recipe for the eater,
 * takes the needed amounts out of hopper stacks and returns an unspawned meal tagged with the
 * ingredient defs it used. While the overlay is on, it draws a "Top" texture above the building
 * and puts a constructed roof over its footprint, remembering each cell's earlier roof so turning
 * the overlay off or despawning can put it back. Roof placement must happen while the building is
 * spawned, so it runs after base spawn setup and before base despawn. The recipe list, overlay
 * flag and roof snapshot are saved with the game.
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
    public class Building_KoreanFoodDispenser : Building_NutrientPasteDispenser
    {

        /// <summary>
        /// Saved as def references; on a fresh spawn an empty or null list is filled with every
        /// recipe from the database.
        /// </summary>
        public List<RecipeDef> enabledRecipes = new List<RecipeDef>();

        private Graphic overlayGraphic;

        private bool showOverlay = true;

        /// <summary>
        /// Snapshot of the roof each footprint cell had before the overlay roof was placed; on
        /// restore, a cell missing from it has its roof cleared.
        /// </summary>
        private Dictionary<IntVec3, RoofDef> savedRoofs = new Dictionary<IntVec3, RoofDef>();
        private HashSet<IntVec3> savedNoRoofCells = new HashSet<IntVec3>();

        /// <summary>
        /// Reports the fallback meal as this dispenser's product, while the meal actually made
        /// comes from the recipe chosen in DispenseRecipe.
        /// </summary>
        public override ThingDef DispensableDef => KFDRecipeDatabase.FallbackMeal;

        /// <summary>
        /// Returns null if the dispenser can't dispense now, no recipe suits this pawn, or the
        /// recipe's materials can't be resolved.
        /// </summary>
        public Thing TryDispenseFoodFor(Pawn pawn)
        {
            if (!CanDispenseNow) return null;

            RecipeDef recipe = KFDRecipeDatabase.SelectBestRecipe(pawn, this);
            if (recipe == null) return null;

            return DispenseRecipe(recipe, pawn);
        }
        public override void SpawnSetup(Map map, bool respawning)
        {
            // Roofing runs only on a first spawn: on a respawn the snapshot is already loaded, and
            // installing again would record the overlay's own constructed roof as the original.
            base.SpawnSetup(map, respawning);

            if (savedRoofs == null)
                savedRoofs = new Dictionary<IntVec3, RoofDef>();

            if (!respawning && enabledRecipes.NullOrEmpty())
                enabledRecipes = KFDRecipeDatabase.AllRecipes.ToList();

            // Clears the cached overlay so OverlayGraphic rebuilds it from the current def and
            // colors.
            overlayGraphic = null;

            if (!respawning && showOverlay)
                ApplyRoofState(true);
        }
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref enabledRecipes, "enabledRecipes", LookMode.Def);
            // A save without this key loads with the overlay on.
            Scribe_Values.Look(ref showOverlay, "showOverlay", true);
            Scribe_Collections.Look(ref savedRoofs, "savedRoofs", LookMode.Value, LookMode.Def);
            Scribe_Collections.Look(ref savedNoRoofCells, "savedNoRoofCells", LookMode.Value);
        }
        /// <summary>
        /// Pawn-less path: the recipe choice and material lookup both get a null pawn.
        /// </summary>
        public override Thing TryDispenseFood()
        {
            if (!CanDispenseNow) return null;

            RecipeDef recipe = KFDRecipeDatabase.SelectBestRecipe(null, this);
            if (recipe == null) return null;

            return DispenseRecipe(recipe, null);
        }
        private Thing DispenseRecipe(RecipeDef recipe, Pawn pawn)
        {
            // 필요 재료 확인
            var resolved = KFDIngredientConsumer.ResolveMaterials(recipe, this, pawn);
            // Nothing has been taken from the hoppers yet, so a failed lookup leaves them
            // untouched.
            if (resolved == null) return null;

            // 재료 차감
            var ingredientDefs = new List<ThingDef>();
            foreach (var (mat, needed) in resolved)
            {
                // Takes the needed count from the hopper stack; the piece split off is not kept,
                // and that is what consumes it. Each def is listed once, so two rice stacks record
                // rice a single time.
                mat.SplitOff(needed);
                if (!ingredientDefs.Contains(mat.def))
                    ingredientDefs.Add(mat.def);
            }
            def.building.soundDispense.PlayOneShot(new TargetInfo(Position, Map));

            Thing produced = ThingMaker.MakeThing(recipe.ProducedThingDef);
            var compIngredients = produced.TryGetComp<CompIngredients>();
            // A meal def without an ingredients comp records no ingredients.
            if (compIngredients != null)
            {
                foreach (var ingredientDef in ingredientDefs)
                {
                    compIngredients.RegisterIngredient(ingredientDef);
                }
            }
            return produced;
        }


        private Graphic OverlayGraphic
        {
            get
            {
                // Built lazily from the building's texture path plus "Top", using the same graphic
                // class so a multi-direction building gets a matching per-rotation overlay.
                if (overlayGraphic == null)
                {
                    string overlayPath = def.graphicData.texPath + "Top";
                    if (def.graphic is Graphic_Multi)
                        overlayGraphic = GraphicDatabase.Get<Graphic_Multi>(
                            overlayPath, ShaderDatabase.CutoutComplex,
                            def.graphicData.drawSize, DrawColor, DrawColorTwo);
                    else
                        overlayGraphic = GraphicDatabase.Get<Graphic_Single>(
                            overlayPath, ShaderDatabase.CutoutComplex,
                            def.graphicData.drawSize, DrawColor, DrawColorTwo);
                }
                return overlayGraphic;
            }
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            // Must run before base.DeSpawn, because ApplyRoofState does nothing once the building
            // is no longer spawned.
            if (showOverlay && Spawned)
                ApplyRoofState(false);

            base.DeSpawn(mode);
        }

        /// <summary>
        /// Install snapshots, then roofs, every occupied cell; remove restores them. Example: cell
        /// A under thin rock roof and cell B open both get a constructed roof; removing sets A back
        /// to thin rock and clears B.
        /// </summary>
        private void ApplyRoofState(bool install)
        {
            if (!Spawned) return;

            if (savedRoofs == null)
                savedRoofs = new Dictionary<IntVec3, RoofDef>();

            if (savedNoRoofCells == null)
                savedNoRoofCells = new HashSet<IntVec3>();

            RoofGrid roofGrid = Map.roofGrid;
            if (install)
            {
                // Install starts a fresh snapshot, so earlier entries never leak into the restore.
                savedRoofs.Clear();
                savedNoRoofCells.Clear();
                foreach (var cell in this.OccupiedRect())
                {
                    RoofDef currentRoof = roofGrid.RoofAt(cell);
                    if (currentRoof != null)
                        savedRoofs[cell] = currentRoof;
                    else
                        savedNoRoofCells.Add(cell);

                    roofGrid.SetRoof(cell, RoofDefOf.RoofConstructed);
                }
            }
            else
            {
                foreach (var cell in this.OccupiedRect())
                {
                    if (savedRoofs.TryGetValue(cell, out var original))
                        roofGrid.SetRoof(cell, original);
                    else
                        roofGrid.SetRoof(cell, null);
                }
                savedRoofs.Clear();
                savedNoRoofCells.Clear();
            }
        }

        public override void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false)
        {
            base.DynamicDrawPhaseAt(phase, drawLoc, flip);

            // The overlay is drawn only in the Draw phase and only while enabled.
            if (phase != DrawPhase.Draw) return;
            if (!showOverlay) return;

            Vector3 overlayLoc = drawLoc;
            // Raised to the meta-overlay altitude so the top texture covers pawns and items on the
            // building.
            overlayLoc.y = AltitudeLayer.MetaOverlays.AltitudeFor();

            Mesh mesh = MeshPool.GridPlane(def.graphicData.drawSize);
            Graphics.DrawMesh(
                mesh,
                overlayLoc + def.graphicData.drawOffset.RotatedBy(Rotation),
                Quaternion.identity,
                OverlayGraphic.MatAt(Rotation),
                0);
        }


        private void OpenSettings() => Find.WindowStack.Add(new Dialog_KFDSettings(this));
        private bool IsOverlayOn() => showOverlay;
        private void ToggleOverlay()
        {
            showOverlay = !showOverlay;
            // Roofing follows the new flag, keeping the roof and the overlay state in step.
            ApplyRoofState(showOverlay);
        }
        private void SpawnAllFoods()
        {
            // Meals are dropped near the cell three north of the building, spreading to nearby
            // cells as needed.
            var targetPos = Position + IntVec3.North * 3;
            // Selects defs whose name starts with "KFD_" that give nutrition and are meal-type
            // food.
            var allDefs = DefDatabase<ThingDef>.AllDefs
                .Where(d => d.defName.StartsWith("KFD_")
                         && d.IsNutritionGivingIngestible
                         && d.ingestible?.foodType == FoodTypeFlags.Meal);
            foreach (var thingDef in allDefs)
            {
                var thing = ThingMaker.MakeThing(thingDef);
                GenPlace.TryPlaceThing(thing, targetPos, Map, ThingPlaceMode.Near);
            }
            Messages.Message("모든 KFD 음식이 스폰되었습니다.", MessageTypeDefOf.PositiveEvent);
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            // Yields the base building's gizmos, then settings, the overlay toggle and, in dev
            // mode, the meal spawner.
            foreach (var g in base.GetGizmos()) yield return g;
            yield return new Command_Action { defaultLabel = "KFD_GizmoSettings".Translate(), action = OpenSettings };
            yield return new Command_Toggle { defaultLabel = "KFD_GizmoOverlay".Translate(), isActive = IsOverlayOn, toggleAction = ToggleOverlay };
            if (Prefs.DevMode)
                yield return new Command_Action { defaultLabel = "KFD_GizmoSpawnFoods".Translate(), action = SpawnAllFoods };
        }

    }
}
