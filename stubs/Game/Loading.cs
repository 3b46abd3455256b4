/*
 * Stand-in for the game's loading (Verse): it reads defs from the Defs folder and its subfolders
 * (with Name/ParentName inheritance and cross-references by defName), Keyed translations from
 * Languages/<lang>/Keyed, constructs the mods' Mod classes, and saves and loads objects through
 * Scribe as XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    public static class Log
    {
        public static readonly List<string> Errors = new List<string>();
        public static void Message(string text) => Console.WriteLine(text);
        public static void Error(string text) { Errors.Add(text); Console.WriteLine("[error] " + text); }
    }

    public static class GenTypes
    {
        private static readonly string[] Namespaces = { "Verse", "RimWorld", "Verse.AI", "UnityEngine" };

        public static Type GetTypeInAnyAssembly(string name)
        {
            var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).ToList();
            return types.FirstOrDefault(t => t.FullName == name)
                ?? types.FirstOrDefault(t => t.Name == name && Namespaces.Contains(t.Namespace));
        }
    }

    /// <summary>Turns XML and save text into values and back.</summary>
    public static class ParseHelper
    {
        public static object FromString(string s, Type t)
        {
            s = s.Trim();
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(s);
            if (t == typeof(IntVec3) || t == typeof(IntVec2) || t == typeof(Vector2) || t == typeof(Vector3))
            {
                var n = s.Trim('(', ')').Split(',').Select(p => float.Parse(p, inv)).ToArray();
                if (t == typeof(IntVec3)) return new IntVec3((int)n[0], (int)n[1], (int)n[2]);
                if (t == typeof(IntVec2)) return new IntVec2((int)n[0], (int)n[1]);
                if (t == typeof(Vector2)) return new Vector2(n[0], n[1]);
                return new Vector3(n[0], n[1], n[2]);
            }
            return Convert.ChangeType(s, t, inv);
        }

        public static string ToSaveString(object o) => o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString();
    }

    public static class DirectXmlLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();
        private static readonly Dictionary<string, XElement> named = new Dictionary<string, XElement>();

        public static Def GetDef(Type defType, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });

        public static void WantsCrossRef(object obj, string fieldName, string defName)
        {
            var field = obj.GetType().GetField(fieldName);
            crossRefs.Add(() => field.SetValue(obj, Resolve(field.FieldType, defName)));
        }

        private static Def Resolve(Type defType, string defName)
        {
            var def = GetDef(defType, defName.Trim());
            if (def == null) Log.Error($"Could not resolve cross-reference to {defType.Name} named {defName}");
            return def;
        }

        public static void LoadDefs(string defsDir)
        {
            var nodes = Directory.GetFiles(defsDir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f)
                .SelectMany(f => XDocument.Load(f).Root.Elements()).ToList();
            foreach (var n in nodes.Where(n => n.Attribute("Name") != null)) named[n.Attribute("Name").Value] = n;
            foreach (var node in nodes.Where(n => (string)n.Attribute("Abstract") != "True"))
            {
                var type = GenTypes.GetTypeInAnyAssembly(node.Name.LocalName);
                if (type == null || !typeof(Def).IsAssignableFrom(type)) { Log.Error($"Unknown def type {node.Name}"); continue; }
                var def = (Def)FromXml(WithParents(node), type);
                // The low 16 bits of a plain string hash, with no check for two defs landing on
                // the same value; the game gives each def of a type a distinct short hash.
                def.shortHash = (ushort)(def.defName.Aggregate(17, (h, c) => h * 31 + c) & 0xFFFF);
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
            }
        }

        /// <summary>Runs the cross-references gathered while loading, then binds the [DefOf] fields.</summary>
        public static void ResolveAll()
        {
            foreach (var a in crossRefs) a();
            crossRefs.Clear();
            foreach (var t in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                         .Where(t => t.GetCustomAttribute<DefOf>() != null))
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                    f.SetValue(null, Resolve(f.FieldType, f.Name));
        }

        private static XElement WithParents(XElement node)
        {
            var parentName = (string)node.Attribute("ParentName");
            if (parentName == null) return node;
            // A ParentName that matches no loaded Name makes this lookup throw; the game logs an
            // error instead.
            var merged = new XElement(WithParents(named[parentName]));
            merged.Name = node.Name;
            merged.ReplaceAttributes(node.Attributes());
            // Lists always append here, with no Inherit="False" to make one replace the parent's,
            // and any other element, even one holding child fields, replaces the parent's whole
            // element; the game merges such elements field by field.
            foreach (var c in node.Elements())
            {
                var existing = merged.Element(c.Name);
                // Lists add to the parent's; other fields replace it.
                if (existing != null && c.HasElements && c.Elements().All(e => e.Name == "li")) existing.Add(c.Elements());
                else { existing?.Remove(); merged.Add(new XElement(c)); }
            }
            return merged;
        }

        public static object FromXml(XElement el, Type type)
        {
            var cls = (string)el.Attribute("Class");
            if (cls != null) type = GenTypes.GetTypeInAnyAssembly(cls);
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum || type.IsValueType || type == typeof(Type))
                return ParseHelper.FromString(el.Value, type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var itemType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (var li in el.Elements())
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        var name = li.Value;
                        crossRefs.Add(() => list.Add(Resolve(itemType, name)));
                    }
                    else list.Add(FromXml(li, itemType));
                }
                return list;
            }
            var obj = Activator.CreateInstance(type);
            var custom = type.GetMethod("LoadDataFromXmlCustom");
            if (custom != null) { custom.Invoke(obj, new object[] { el }); return obj; }
            foreach (var child in el.Elements())
            {
                // Fields the stand-in does not model are skipped, as the game's would be read.
                var field = type.GetField(child.Name.LocalName);
                // The game logs an XML error for an element that names no field of the type; here
                // it passes without a message.
                if (field == null) continue;
                if (typeof(Def).IsAssignableFrom(field.FieldType)) WantsCrossRef(obj, field.Name, child.Value);
                else field.SetValue(obj, FromXml(child, field.FieldType));
            }
            return obj;
        }
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            var about = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root;
            PackageId = (string)about.Element("packageId");
            Name = (string)about.Element("name");
        }
    }

    public abstract class Mod
    {
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        /// <summary>
        /// Loads the game's own defs from coreDir, then the mod folder's defs and Keyed strings,
        /// and constructs every Mod class of the mod's assembly with its content pack.
        /// </summary>
        public static void LoadAllActiveMods(string coreDir, string modDir, Assembly modAssembly, string language = "English")
        {
            var mod = new ModContentPack(modDir);
            RunningMods.Add(mod);
            DirectXmlLoader.LoadDefs(Path.Combine(coreDir, "Defs"));
            DirectXmlLoader.LoadDefs(Path.Combine(modDir, "Defs"));
            DirectXmlLoader.ResolveAll();
            LanguageDatabase.LoadKeyed(Path.Combine(modDir, "Languages", language, "Keyed"));
            foreach (var t in modAssembly.GetTypes().Where(t => typeof(Mod).IsAssignableFrom(t) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(t, mod));
        }

        /// <summary>The mod folder: the nearest folder above dir that holds About/About.xml.</summary>
        public static string FindModRoot(string dir)
        {
            while (dir != null && !File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static void LoadKeyed(string keyedDir)
        {
            foreach (var f in Directory.GetFiles(keyedDir, "*.xml"))
                foreach (var e in XDocument.Load(f).Root.Elements()) Keyed[e.Name.LocalName] = e.Value;
        }
    }

    public static class Translator
    {
        /// <summary>The Keyed string for key with {0}, {1}… replaced by args; a missing key is logged and returned as is.</summary>
        public static string Translate(this string key, params object[] args)
        {
            if (!LanguageDatabase.Keyed.TryGetValue(key, out var text))
            {
                Log.Error($"Missing translation key {key}");
                return key;
            }
            for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", args[i]?.ToString());
            return text;
        }
    }

    public static class ContentFinder<T> where T : Texture, new()
    {
        /// <summary>The texture at Textures/path.png in a running mod; null, and logged, when there is none.</summary>
        public static T Get(string path, bool reportFailure = true)
        {
            // Only .png files under a running mod's Textures folder count, and the texture
            // returned is empty but for its name; the game also reads other image formats and
            // loads the pixels.
            if (LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", path + ".png"))))
                return new T { name = path };
            if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at {path}");
            return null;
        }
    }

    public interface IExposable { void ExposeData(); }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public enum LookMode { Undefined, Value, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;

        /// <summary>Saves obj into a new element, with its class so that LoadDeep can make it again.</summary>
        public static XElement SaveDeep(IExposable obj)
        {
            // The Class attribute is always written; the game writes it only when the object's
            // type differs from the declared one.
            node = new XElement("li", new XAttribute("Class", obj.GetType().FullName));
            mode = LoadSaveMode.Saving;
            try { obj.ExposeData(); } finally { mode = LoadSaveMode.Inactive; }
            return node;
        }

        public static T LoadDeep<T>(XElement saved) where T : IExposable
        {
            var obj = (T)Activator.CreateInstance(GenTypes.GetTypeInAnyAssembly((string)saved.Attribute("Class")));
            node = saved;
            mode = LoadSaveMode.LoadingVars;
            try { obj.ExposeData(); } finally { mode = LoadSaveMode.Inactive; }
            return obj;
        }

        internal static string Write(object item, LookMode lookMode) => lookMode == LookMode.Def ? ((Def)item)?.defName : ParseHelper.ToSaveString(item);

        internal static T Read<T>(string text, LookMode lookMode) =>
            (T)(lookMode == LookMode.Def ? DirectXmlLoader.GetDef(typeof(T), text) : ParseHelper.FromString(text, typeof(T)));
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Every value is written; the game skips a value equal to defaultValue unless told to
            // force it.
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(new XElement(label, Scribe.Write(value, LookMode.Value)));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                var e = Scribe.node.Element(label);
                value = e == null ? defaultValue : Scribe.Read<T>(e.Value, LookMode.Value);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(new XElement(label, value?.defName));
            else if (Scribe.mode == LoadSaveMode.LoadingVars) value = Scribe.Read<T>(Scribe.node.Element(label)?.Value, LookMode.Def);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Value)
        {
            var items = LookItems(list, label, lookMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars) list = items?.ToList();
        }

        public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode = LookMode.Value)
        {
            var items = LookItems(set, label, lookMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars) set = items?.ToHashSet();
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            // Keys and values go into two sibling elements; the game keeps both lists inside one
            // element under the label.
            var keys = LookItems(dict?.Keys, label + "Keys", keyLookMode);
            var values = LookItems(dict?.Values, label + "Values", valueLookMode);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                dict = keys?.Zip(values, (k, v) => (k, v)).ToDictionary(p => p.k, p => p.v);
        }

        /// <summary>Saving writes the items as li elements (a null collection as IsNull); loading returns them, or null.</summary>
        private static IEnumerable<T> LookItems<T>(IEnumerable<T> items, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.node.Add(items == null
                    ? new XElement(label, new XAttribute("IsNull", "True"))
                    : new XElement(label, items.Select(i => new XElement("li", Scribe.Write(i, lookMode)))));
                return items;
            }
            var e = Scribe.node.Element(label);
            if (e == null || e.Attribute("IsNull") != null) return null;
            return e.Elements("li").Select(li => Scribe.Read<T>(li.Value, lookMode)).ToList();
        }
    }
}
