// Stands in for the Unity engine's immediate-mode GUI. There is no renderer: labels are recorded
// for StandInPlayer to print, and a button answers the click that StandInPlayer places.
// Only the members that src/ calls.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion { public static Quaternion identity => new Quaternion(); }

    /// <summary>Kept plain: the screen is always 1600 x 900, so the launcher's scale is 1.</summary>
    public struct Matrix4x4 { public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) { return new Matrix4x4(); } }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 point) { return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        /// <summary>Off screen, except in the frame of a click.</summary>
        public static Event current { get; } = new Event { mousePosition = new Vector2(-1, -1) };
        public Vector2 mousePosition;
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
        public string text = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;
        public bool wordWrap, richText = true;
        public TextAnchor alignment;
        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font; wordWrap = other.wordWrap;
            richText = other.richText; alignment = other.alignment; normal.textColor = other.normal.textColor;
        }

        /// <summary>A rough estimate: half the font size a character, wrapped at the width when wordWrap is on.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13, lines = 0;
            int perLine = Math.Max(1, (int)(width / (size * .5f)));
            foreach (string line in content.text.Split('\n')) lines += wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * size * 1.3f;
        }
    }

    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle(); }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = new Color(1, 1, 1);
        public static Matrix4x4 matrix;

        public static void Label(Rect position, string text, GUIStyle style) { StandInPlayer.Labels.Add((position, text ?? "")); }
        /// <summary>True in the frame in which StandInPlayer's click falls inside the rect.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return StandInPlayer.Clicking && position.Contains(Event.current.mousePosition); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) { return scrollPosition; }
        public static void EndScrollView() { }
    }
}
