/*
 * Stand-in for the game's defs and def database (Verse, RimWorld): only the fields and members the
 * mod and its defs use. Defs come from XML through DirectXmlLoader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public ushort shortHash;
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            if (byName.TryGetValue(def.defName, out var old)) defs.Remove(old);
            defs.Add(def);
            byName[def.defName] = def;
        }

        public static T GetNamedSilentFail(string defName) =>
            defName != null && byName.TryGetValue(defName, out var def) ? def : null;

        public static T GetNamed(string defName)
        {
            var def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Failed to find {typeof(T).Name} named {defName}.");
            return def;
        }
    }

    /// <summary>Fills the static fields of [DefOf] classes with the loaded defs of the same name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public enum Traversability { Standable, PassThroughOnly, Impassable }
    public enum ThingCategory { None, Pawn, Item, Building }
    public enum Intelligence { Animal, ToolUser, Humanlike }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public GraphicData graphicData;
        public IntVec2 size = new IntVec2(1, 1);
        public Traversability passability;
        public IntVec3 interactionCellOffset;
        public BuildingProperties building;
        public IngestibleProperties ingestible;
        public RaceProperties race;
        public int stackLimit = 1;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<Type> inspectorTabs = new List<Type>();
        public List<StatModifier> statBases = new List<StatModifier>();
        public List<ThingCategoryDef> thingCategories = new List<ThingCategoryDef>();

        private Graphic graphicInt;
        public Graphic graphic => graphicInt ??= graphicData?.Graphic;

        /// <summary>
        /// Only the base value listed in statBases is read, 0 when absent; the game works the stat
        /// out through its stat definition and worker.
        /// </summary>
        public float Nutrition => statBases.FirstOrDefault(s => s.stat == "Nutrition")?.value ?? 0f;
        public bool IsNutritionGivingIngestible => ingestible != null && Nutrition > 0f;
        public bool IsMeat => ingestible != null && (ingestible.foodType & FoodTypeFlags.Meat) != 0;

        public static ThingDef Named(string defName) => DefDatabase<ThingDef>.GetNamed(defName);
    }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass = typeof(Graphic_Single);
        public Vector2 drawSize = new Vector2(1f, 1f);
        public Vector3 drawOffset;
        /// <summary>
        /// The shader and both colors are fixed here; the game takes them from fields of the
        /// graphic data.
        /// </summary>
        public Graphic Graphic => GraphicDatabase.Get(graphicClass, texPath, ShaderDatabase.CutoutComplex, drawSize, Color.white, Color.white);
    }

    public class BuildingProperties
    {
        public SoundDef soundDispense;
        public float nutritionCostPerDispense = 0.3f;
    }

    public class IngestibleProperties
    {
        public FoodTypeFlags foodType;
        public FoodPreferability preferability;
        /// <summary>The creature this food comes from; its race tells ordinary, insect and humanlike meat apart.</summary>
        public ThingDef sourceDef;
    }

    public class RaceProperties
    {
        public Intelligence intelligence;
        public string fleshType = "Normal";
        public bool Humanlike => intelligence >= Intelligence.Humanlike;
        public bool ToolUser => intelligence >= Intelligence.ToolUser;
    }

    /// <summary>Read from the game's form, an element named after the stat holding its value.</summary>
    public class StatModifier
    {
        public string stat;
        public float value;
        public void LoadDataFromXmlCustom(XElement el) { stat = el.Name.LocalName; value = float.Parse(el.Value, System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>Read from the game's form, an element named after the def holding the count.</summary>
    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count = 1;
        public void LoadDataFromXmlCustom(XElement el)
        {
            DirectXmlLoader.WantsCrossRef(this, nameof(thingDef), el.Name.LocalName);
            count = int.Parse(el.Value);
        }
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
    }

    public class ThingCategoryDef : Def
    {
        public ThingCategoryDef parent;

        public bool IsOrDescendsFrom(ThingCategoryDef cat)
        {
            for (var c = this; c != null; c = c.parent) if (c == cat) return true;
            return false;
        }

        public IEnumerable<ThingDef> DescendantThingDefs =>
            DefDatabase<ThingDef>.AllDefs.Where(td => td.thingCategories.Any(c => c.IsOrDescendsFrom(this)));
    }

    public class ThingStyleDef : Def { }
    public class SoundDef : Def { }
    public class JobDef : Def { public Type driverClass; public string reportString; }
    public class RoofDef : Def { }
    public class MessageTypeDef : Def { }
    public class PawnCapacityDef : Def { }

    public class RecipeDef : Def
    {
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public List<ThingDefCountClass> products = new List<ThingDefCountClass>();
        public ResearchProjectDef researchPrerequisite;
        public List<ResearchProjectDef> researchPrerequisites;
        public ThingDef ProducedThingDef => products.FirstOrDefault()?.thingDef;
    }

    public class IngredientCount
    {
        public ThingFilter filter = new ThingFilter();
        public float count = 1f;
        public float GetBaseCount() => count;
        public string Summary => filter.Summary;
    }

    /// <summary>Allows the listed defs and every def under the listed categories, plus what SetAllow changes.</summary>
    public class ThingFilter
    {
        public List<ThingDef> thingDefs = new List<ThingDef>();
        public List<ThingCategoryDef> categories = new List<ThingCategoryDef>();
        private HashSet<ThingDef> allowed;

        private HashSet<ThingDef> Allowed => allowed ??=
            thingDefs.Concat(categories.SelectMany(c => c.DescendantThingDefs)).ToHashSet();

        public IEnumerable<ThingDef> AllowedThingDefs => Allowed;
        public bool Allows(ThingDef def) => Allowed.Contains(def);

        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow) Allowed.Add(def); else Allowed.Remove(def);
        }

        public string Summary => string.Join(", ", categories.Select(c => c.label).Concat(thingDefs.Select(t => t.label)));
    }
}

namespace RimWorld
{
    [Flags]
    public enum FoodTypeFlags { None = 0, VegetableOrFruit = 1, Meat = 2, Seed = 4, Corpse = 8, Plant = 16, Tree = 32, Meal = 64, Processed = 128, Liquor = 256, Kibble = 512, AnimalProduct = 1024 }

    public enum FoodPreferability { Undefined, NeverForNutrition, DesperateOnly, RawBad, RawTasty, MealAwful, MealSimple, MealFine, MealLavish }

    public class TraitDef : Def { }
    public class PreceptDef : Def { }

    public class ResearchProjectDef : Def
    {
        public float baseCost;
        /// <summary>
        /// baseCost is compared as it stands; the game compares progress with a cost scaled from
        /// baseCost.
        /// </summary>
        public bool IsFinished => Find.ResearchManager.GetProgress(this) >= baseCost;
    }

    public class CompProperties_Power : CompProperties
    {
        public float basePowerConsumption;
        public CompProperties_Power() { compClass = typeof(CompPowerTrader); }
    }

    public class CompProperties_Ingredients : CompProperties
    {
        public CompProperties_Ingredients() { compClass = typeof(CompIngredients); }
    }

    [DefOf] public static class ThingDefOf { public static ThingDef MealNutrientPaste; public static ThingDef Hopper; }
    [DefOf] public static class ThingCategoryDefOf { public static ThingCategoryDef MeatRaw; }
    [DefOf] public static class TraitDefOf { public static TraitDef Ascetic; public static TraitDef Bloodlust; }
    [DefOf] public static class PawnCapacityDefOf { public static PawnCapacityDef Manipulation; }
    [DefOf] public static class RoofDefOf { public static RoofDef RoofConstructed; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef PositiveEvent; }
    [DefOf] public static class SoundDefOf { public static SoundDef Tick_Low; public static SoundDef Tick_High; }
    [DefOf] public static class JobDefOf { public static JobDef Ingest; }
}
