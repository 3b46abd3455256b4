/*
 * Stand-in for the game's engine types (UnityEngine): plain values and no rendering. Drawing calls
 * write what they are given through Widgets.Output.
 */
using System;
using Verse;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    /// <summary>
    /// This Quaternion carries no components, so identity is just the default value, whereas
    /// Unity's identity is the rotation (0, 0, 0, 1).
    /// </summary>
    public struct Quaternion { public static Quaternion identity => default; }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color grey => gray;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public class Texture { public string name; }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Shader { public string name; }
    public class Mesh { public Vector2 size; }
    public class Material { public string name; }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }
    public enum EventType { Repaint, Layout }

    public class Event
    {
        /// <summary>
        /// Here current is a single shared event that always reports Repaint, unlike Unity, where
        /// it is the event being processed and is null outside GUI calls.
        /// </summary>
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) => Widgets.Output($"[texture] {image?.name}");
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) =>
            Widgets.Output($"[draw] {material?.name} at {position}");
    }
}
