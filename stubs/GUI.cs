/*
 * Stand-in for Unity's immediate-mode GUI, which is the renderer here: it draws nothing. Each label
 * and texture goes into GUI.drawn with the rect where it lands on the screen, moved by the open
 * groups and scaled by GUI.matrix. The host clears that list each frame and reads it.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        // One drawn label (text) or texture (texture), in screen pixels.
        public class Drawn
        {
            public string text;
            public Texture texture;
            public Rect rect;
        }

        public static readonly List<Drawn> drawn = new List<Drawn>();
        static readonly Stack<Vector2> groups = new Stack<Vector2>();

        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1f));
        public static GUISkin skin = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text, null); }

        public static void DrawTexture(Rect position, Texture image) { Record(position, null, image); }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { Record(position, null, image); }

        public static void BeginGroup(Rect position)
        {
            Vector2 o = Offset();
            groups.Push(new Vector2(o.x + position.x, o.y + position.y));
        }

        public static void EndGroup() { groups.Pop(); }

        static Vector2 Offset() { return groups.Count > 0 ? groups.Peek() : new Vector2(0f, 0f); }

        static void Record(Rect r, string text, Texture texture)
        {
            Vector2 o = Offset();
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(r.x + o.x, r.y + o.y, 0f));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(r.xMax + o.x, r.yMax + o.y, 0f));
            drawn.Add(new Drawn { text = text, texture = texture, rect = new Rect(min.x, min.y, max.x - min.x, max.y - min.y) });
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public bool wordWrap;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            wordWrap = other.wordWrap;
            alignment = other.alignment;
        }

        // A monospace estimate: each character 0.6 of the font size wide, a line 1.2 of it tall.
        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2(content.text.Length * fontSize * 0.6f, fontSize * 1.2f);
        }
    }
}
