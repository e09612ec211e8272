/*
 * Stand-in for Unity's immediate-mode GUI (IMGUI). Nothing is drawn: each pass records its labels
 * and buttons (rect, text, enabled) in order, so the host can print the screen, and a click that
 * the host queues at a point makes the one enabled button whose rect holds it return true on the
 * next pass.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(float px, float py) => px >= x && px < xMax && py >= y && py < yMax;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState { public Color textColor = Color.white; }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(); }

    public class GUIContent
    {
        public string text = "";
        public static GUIContent none => new GUIContent();
    }

    /// <summary>One recorded control of a pass: a label, or a button with its enabled state.</summary>
    public class GuiItem
    {
        public Rect rect;
        public string text;
        public bool button, enabled;
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        /// <summary>The controls of the last finished pass (host's part).</summary>
        public static List<GuiItem> LastPass = new List<GuiItem>();
        static List<GuiItem> pass = new List<GuiItem>();
        static (float x, float y)? click, pending;

        /// <summary>Queues a click at a point for the next pass (host's part).</summary>
        public static void Click(float x, float y) => pending = (x, y);

        internal static void BeginPass()
        {
            pass = new List<GuiItem>();
            click = pending; pending = null;
            color = Color.white; enabled = true;
        }
        internal static void EndPass() { LastPass = pass; click = null; }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) =>
            pass.Add(new GuiItem { rect = position, text = text });

        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content.text, style);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            pass.Add(new GuiItem { rect = position, text = text, button = true, enabled = enabled });
            if (!enabled || click == null || !position.Contains(click.Value.x, click.Value.y)) return false;
            click = null;
            return true;
        }
    }
}
