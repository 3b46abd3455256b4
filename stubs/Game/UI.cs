/*
 * Stand-in for the game's interface, graphics and sound (Verse, Verse.Sound, RimWorld): nothing is
 * rendered. What a screen would hold (labels, buttons, icons, messages, sounds) is written through
 * Widgets.Output, and Widgets.Press queues a button press by its label for the next draw. An
 * invisible button takes the press of the label last drawn in its rect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        /// <summary>
        /// The size comes from the character count and font index alone, not from measuring glyphs
        /// as the game does.
        /// </summary>
        public static Vector2 CalcSize(string text) => new Vector2((text?.Length ?? 0) * (5f + 2f * (int)Font), 18f + 4f * (int)Font);
    }

    /// <summary>
    /// Always false here, unlike the game, which tests the mouse position against the rect.
    /// </summary>
    public static class Mouse { public static bool IsOver(Rect rect) => false; }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) => new Rect(r.x + margin, r.y + margin, r.width - 2f * margin, r.height - 2f * margin);
    }

    public static class Widgets
    {
        public static Action<string> Output = Console.WriteLine;
        private static readonly List<string> pressed = new List<string>();
        private static readonly Dictionary<Rect, string> labelIn = new Dictionary<Rect, string>();
        public static readonly Texture2D CheckboxOffTex = new Texture2D { name = "CheckboxOff" };

        /// <summary>The next button drawn with this label (or image name) reports a click.</summary>
        public static void Press(string label) => pressed.Add(label);

        private static bool TakePress(string label) => pressed.Remove(label);

        public static void Label(Rect rect, string label)
        {
            labelIn[rect] = label;
            Output($"[label] {label}");
        }

        public static bool ButtonText(Rect rect, string label)
        {
            bool clicked = TakePress(label);
            Output($"[button{(clicked ? " pressed" : "")}] {label}");
            return clicked;
        }

        public static bool ButtonImage(Rect rect, Texture2D tex) => TakePress(tex.name);
        public static bool ButtonInvisible(Rect rect) => labelIn.TryGetValue(rect, out var label) && TakePress(label);

        /// <summary>Looks the def's texture up, as drawing its icon would.</summary>
        public static void ThingIcon(Rect rect, ThingDef thingDef, ThingDef stuffDef = null, ThingStyleDef thingStyleDef = null)
        {
            var g = thingDef.graphic;
            Output($"[icon] {thingDef.label}");
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect) { }
        public static void EndScrollView() { }
        public static void DrawLineHorizontal(float x, float y, float length) { }
        public static void DrawLineVertical(float x, float y, float length) { }
        public static void DrawBoxSolid(Rect rect, Color color) { }
        public static void DrawRectFast(Rect rect, Color color) { }
        public static void DrawBox(Rect rect) { }
        public static void DrawMenuSection(Rect rect) { }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawHighlightSelected(Rect rect) { }
        public static void DrawHighlightIfMouseover(Rect rect) { }
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, Func<string> textGetter, int uniqueId) => Widgets.Output($"[tooltip] {textGetter()}");
    }

    public abstract class Window
    {
        public bool doCloseX, draggable, resizeable;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) { Windows.Add(window); Widgets.Output($"[window opened] {window.GetType().Name}"); }
        public bool TryRemove(Window window) => Windows.Remove(window);
        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().LastOrDefault();

        /// <summary>Draws each open window once at its initial size.</summary>
        public void WindowStackOnGUI()
        {
            foreach (var w in Windows.ToList()) w.DoWindowContents(new Rect(0f, 0f, w.InitialSize.x, w.InitialSize.y));
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text;
        public Dialog_MessageBox(string text) { this.text = text; }
        public override void DoWindowContents(Rect inRect) => Widgets.Label(inRect, text);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
        public void Chosen() => action?.Invoke();
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect) { foreach (var o in options) Widgets.Label(inRect, o.Label); }
    }

    public abstract class ITab
    {
        public Vector2 size;
        public string labelKey;
        protected Thing SelThing => Find.Selector.SingleSelectedThing;
        protected abstract void FillTab();

        public void DoTabGUI()
        {
            Widgets.Output($"[tab] {labelKey.Translate()}");
            FillTab();
        }
    }

    public abstract class Gizmo
    {
        public virtual void ProcessInput(Event ev) { }
    }

    public abstract class Command : Gizmo
    {
        public string defaultLabel, defaultDesc;
        public Texture2D icon;
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput(Event ev) => action();
    }

    public class Command_Toggle : Command
    {
        public Func<bool> isActive;
        public Action toggleAction;
        public override void ProcessInput(Event ev) => toggleAction();
    }

    public static class Messages
    {
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Widgets.Output($"[message {def?.defName}] {text}");
    }

    public class Graphic
    {
        public string path;
        public Vector2 drawSize;

        /// <summary>Looks up the textures this graphic class reads from path.</summary>
        public virtual void Init() => ContentFinder<Texture2D>.Get(path);
        public virtual Material MatAt(Rot4 rot) => new Material { name = path };
    }

    public class Graphic_Single : Graphic { }

    public class Graphic_Multi : Graphic
    {
        private static readonly string[] Sides = { "_north", "_east", "_south", "_west" };
        public override void Init() { foreach (var s in Sides.Take(3)) ContentFinder<Texture2D>.Get(path + s); }
        public override Material MatAt(Rot4 rot) => new Material { name = path + Sides[rot.AsInt] };
    }

    public static class GraphicDatabase
    {
        public static Graphic Get(Type graphicClass, string path, Shader shader, Vector2 drawSize, Color color, Color colorTwo)
        {
            var g = (Graphic)Activator.CreateInstance(graphicClass);
            g.path = path;
            g.drawSize = drawSize;
            g.Init();
            return g;
        }

        public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color, Color colorTwo) where T : Graphic =>
            (T)Get(typeof(T), path, shader, drawSize, color, colorTwo);
    }

    public static class ShaderDatabase { public static readonly Shader CutoutComplex = new Shader { name = "CutoutComplex" }; }

    public static class MeshPool { public static Mesh GridPlane(Vector2 size) => new Mesh { size = size }; }

    public static class GenCollection
    {
        private static readonly Random rand = new Random();
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source.ToList();
            // An empty source throws here, as rand.Next(0) gives 0 and index 0 is out of range;
            // RimWorld logs an error and returns the default value instead.
            return list[rand.Next(list.Count)];
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo info) => Widgets.Output($"[sound] {soundDef.defName} at {info.Cell}");
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) => Widgets.Output($"[sound] {soundDef.defName}");
    }
}

namespace RimWorld
{
    public static class TexButton { public static readonly Texture2D Info = new Texture2D { name = "Info" }; }

    public static class PortraitsCache
    {
        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default, float cameraZoom = 1f,
            bool supersample = true, bool compensateForUIScale = true, bool renderHeadgear = true) =>
            new RenderTexture { name = $"portrait of {pawn.Name.ToStringShort}" };
    }

    public class Dialog_InfoCard : Window
    {
        public readonly Thing thing;
        public Dialog_InfoCard(Thing thing) { this.thing = thing; }
        public override void DoWindowContents(Rect inRect) => Widgets.Label(inRect, thing.Label);
    }
}
