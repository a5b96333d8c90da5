// Part of the stand-in for the Unity engine: the immediate-mode GUI, recorded as the screen and clicked by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        internal Vector2 screenPos;
        public Vector2 mousePosition
        {
            get
            {
                var m = GUI.matrix;
                var o = Gui.Offset;
                return new Vector2(screenPos.x / m.m00 - o.x, screenPos.y / m.m11 - o.y);
            }
        }
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public partial class GUIStyle
    {
        public TextAnchor alignment;
        public TextClipping clipping;
        public Font font;
        public int fontSize;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(4, 4, 2, 2);

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; clipping = other.clipping; font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        // Примерно: 8 пикселей на знак при 14-м кегле.
        public Vector2 CalcSize(GUIContent c)
        {
            float k = (fontSize > 0 ? fontSize : 14) / 14f;
            int longest = 0;
            string[] lines = (c.text ?? "").Split('\n');
            foreach (var l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * 8 * k + padding.horizontal, lines.Length * 18 * k + padding.vertical);
        }
    }

    public class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 2, 2) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
    }

    public sealed class GUILayoutOption
    {
        internal bool height;
        internal float value;
    }

    public static partial class GUIUtility
    {
        public static int keyboardControl;
    }

    public static partial class GUI
    {
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; internal set; } = new GUISkin();

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        /// <summary>
        /// The style argument is ignored here, unlike Unity, which draws with it; only the kind and
        /// text are recorded.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Gui.Record("label", text, r, false);
        public static bool Button(Rect r, string text) => Button(r, text, skin.button);
        /// <summary>
        /// The style argument is ignored here as well, while Unity draws the button with it.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle style) => Gui.Press("button", text, r);
        /// <summary>
        /// Fires once, on the mouse-up pass, just like a plain Button; Unity's RepeatButton returns
        /// true on every frame while the button is held down.
        /// </summary>
        public static bool RepeatButton(Rect r, string text) => Button(r, text);
        /// <summary>
        /// The texture itself is ignored: only its rectangle and the tint from GUI.color are
        /// recorded, where Unity draws the image.
        /// </summary>
        public static void DrawTexture(Rect r, Texture t) => Gui.Texture(r);
        /// <summary>
        /// The text changes only through a typed command matched by field number; keyboard input
        /// and editing as in Unity are not handled.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength) => Gui.Field(text, maxLength, '\0', r);
        public static void SetNextControlName(string name) => Gui.nextName = name;
        public static void FocusControl(string name) => GUIUtility.keyboardControl = name != null && Gui.named.TryGetValue(name, out int id) ? id : 0;
    }

    public static partial class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption { value = w };
        public static GUILayoutOption Height(float h) => new GUILayoutOption { height = true, value = h };

        public static void BeginArea(Rect r) => Gui.Push(r, false, true);
        public static void EndArea() => Gui.Pop();
        public static void BeginHorizontal(params GUILayoutOption[] o) => Gui.Push(Gui.Next(o, 0, true), true, false);
        public static void EndHorizontal() => Gui.Pop();
        public static void BeginVertical(params GUILayoutOption[] o) => Gui.Push(Gui.Next(o, 0, true), false, false);
        public static void EndVertical() => Gui.Pop();
        /// <summary>
        /// Returns the position unchanged and shows no scrollbars; only pos.y shifts the content,
        /// where Unity returns the position the user scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o)
        {
            Gui.Push(Gui.Next(o, 0, true), false, false, pos.y);
            return pos;
        }
        public static void EndScrollView() => Gui.Pop();
        /// <summary>
        /// Takes no space here, unlike Unity, where it expands to fill the group's leftover room.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void Space(float px) => Gui.Skip(px);

        public static void Label(string text, params GUILayoutOption[] o) => Label(text, GUI.skin.label, o);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => Gui.Record("label", text, Gui.Place(text, style, o), false);
        public static bool Button(string text, params GUILayoutOption[] o) => Gui.Press("button", text, Gui.Place(text, GUI.skin.button, o));
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => PasswordField(text, '\0', maxLength, o);
        public static string PasswordField(string text, char mask, int maxLength, params GUILayoutOption[] o) => Gui.Field(text, maxLength, mask, Gui.Place(text + "    ", GUI.skin.label, o));
        public static bool Toggle(bool on, string text, params GUILayoutOption[] o)
        {
            Rect r = Gui.Place("[x] " + text, GUI.skin.label, o);
            if (Gui.Hit(text, r)) on = !on;
            Gui.Record("toggle", (on ? "[x] " : "[ ] ") + text, r, true);
            return on;
        }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] o)
        {
            Rect r = Gui.Place(string.Join(" | ", texts), GUI.skin.button, o);
            float w = r.width / Math.Max(1, texts.Length);
            for (int i = 0; i < texts.Length; i++)
            {
                if (Gui.Hit(texts[i], new Rect(r.x + i * w, r.y, w, r.height))) selected = i;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < texts.Length; i++) sb.Append(i > 0 ? " | " : "").Append(i == selected ? "[" + texts[i] + "]" : texts[i]);
            Gui.Record("toolbar", sb.ToString(), r, true);
            return selected;
        }
        /// <summary>
        /// The value changes only by a typed slide command, clamped to lo..hi, and not by dragging
        /// as in Unity.
        /// </summary>
        public static float HorizontalSlider(float value, float lo, float hi, params GUILayoutOption[] o) => Gui.Slider(value, lo, hi, Gui.Place("", GUI.skin.label, o));
    }

    public static partial class GUILayoutUtility
    {
        public static Rect GetRect(float w, float h) => Gui.Rel(Gui.Next(new[] { GUILayout.Width(w), GUILayout.Height(h) }, h, false));
    }
}

namespace UnityEngine.StandIn
{
    /// Состояние экрана стенда: раскладка, запись кадра, нажатия из команд.
    static class Gui
    {
        sealed class Group
        {
            public Rect rect;
            public bool horiz, area;
            public float cx, cy, usedW, usedH;
        }

        static readonly List<Group> stack = new List<Group>();
        internal static readonly List<string> drawn = new List<string>();
        internal static readonly Dictionary<string, int> named = new Dictionary<string, int>();
        internal static readonly List<(string text, bool enabled)> clickable = new List<(string, bool)>();
        internal static string nextName;

        // Ожидающие нажатия: по надписи (n-я по счёту), поле или ползунок (typeSlider) по номеру, мышь в точке.
        internal static string clickText;
        internal static int clickNth, typeField;
        internal static string typeText;
        internal static bool typeSlider;
        internal static Vector2? mouseAt;
        static int seen, fields, sliders;
        static EventType pass;

        internal static Vector2 Offset
        {
            get
            {
                for (int i = stack.Count - 1; i >= 0; i--) if (stack[i].area) return new Vector2(stack[i].rect.x, stack[i].rect.y);
                return Vector2.zero;
            }
        }

        internal static void BeginPass()
        {
            seen = 0; fields = 0; sliders = 0;
            pass = Event.current.type;
            if (pass == EventType.Repaint) { drawn.Clear(); clickable.Clear(); }
        }

        internal static void BeginBehaviour()
        {
            stack.Clear();
            stack.Add(new Group { rect = new Rect(0, 0, Screen.width / GUI.matrix.m00, Screen.height / GUI.matrix.m11), area = true });
            GUI.enabled = true; GUI.color = Color.white; GUI.matrix = Matrix4x4.identity;
        }

        internal static void Push(Rect r, bool horiz, bool area, float scroll = 0)
        {
            if (area) { Vector2 o = Offset; r = new Rect(r.x + o.x, r.y + o.y, r.width, r.height); }
            stack.Add(new Group { rect = r, horiz = horiz, area = area, cx = r.x, cy = r.y - scroll });
        }

        internal static void Pop()
        {
            if (stack.Count <= 1) return;
            Group g = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            if (!g.area) Advance(g.horiz ? g.rect.width : g.usedW, g.rect.height > 0 ? g.rect.height : g.usedH);
        }

        static Group Top => stack[stack.Count - 1];

        static void Advance(float w, float h)
        {
            Group g = Top;
            if (g.horiz) { g.cx += w + 4; g.usedW = g.cx - g.rect.x; g.usedH = Math.Max(g.usedH, h); }
            else { g.cy += h + 4; g.usedH = g.cy - g.rect.y; g.usedW = Math.Max(g.usedW, w); }
        }

        internal static void Skip(float px) => Advance(Top.horiz ? px - 4 : 0, Top.horiz ? 0 : px - 4);

        /// Прямоугольник следующего элемента раскладки (в координатах экрана до GUI.matrix).
        /// group: для вложенной группы высота ещё неизвестна и курсор не сдвигается.
        internal static Rect Next(GUILayoutOption[] o, float h, bool group, float w = -1)
        {
            Group g = Top;
            foreach (var op in o ?? Array.Empty<GUILayoutOption>())
            {
                if (op.height) h = op.value; else w = op.value;
            }
            if (w < 0) w = g.horiz && !group ? 60 : Math.Max(0, g.rect.width - (g.cx - g.rect.x));
            if (group) return new Rect(g.cx, g.cy, w, h);
            var r = new Rect(g.cx, g.cy, w, h);
            Advance(w, h);
            return r;
        }

        internal static Rect Place(string text, GUIStyle style, GUILayoutOption[] o)
        {
            Vector2 size = style.CalcSize(new GUIContent(text));
            return Rel(Next(o, size.y, false, Top.horiz ? size.x : -1));
        }

        internal static Rect Rel(Rect r) { Vector2 o = Offset; return new Rect(r.x - o.x, r.y - o.y, r.width, r.height); }
        static Rect Abs(Rect r) { Vector2 o = Offset; return new Rect(r.x + o.x, r.y + o.y, r.width, r.height); }

        internal static void Record(string kind, string text, Rect rel, bool control)
        {
            if (pass != EventType.Repaint) return;
            string k = kind + (control && !GUI.enabled ? " (disabled)" : "");
            text = (text ?? "").Replace("\r", "").Replace("\n", " / ");
            drawn.Add(kind == "toggle" ? k + " " + text : k + ": " + text);
        }

        /// Текстура: прямоугольник на экране и оттенок GUI.color.
        internal static void Texture(Rect rel)
        {
            if (pass != EventType.Repaint) return;
            Rect a = Abs(rel);
            var m = GUI.matrix;
            var c = GUI.color;
            drawn.Add(string.Format(CultureInfo.InvariantCulture, "texture: {0},{1},{2},{3} rgba({4:0.##},{5:0.##},{6:0.##},{7:0.##})",
                Math.Round(a.x * m.m00), Math.Round(a.y * m.m11), Math.Round(a.width * m.m00), Math.Round(a.height * m.m11), c.r, c.g, c.b, c.a));
        }

        /// Нажата ли кнопка с этой надписью в этом проходе (по команде click или мышью).
        internal static bool Hit(string text, Rect r)
        {
            if (pass == EventType.Repaint) clickable.Add((text, GUI.enabled));
            if (pass != EventType.MouseUp) return false;
            if (clickText != null && text == clickText && GUI.enabled && ++seen == clickNth)
            {
                clickText = null;
                GUIUtility.keyboardControl = 0;   // щелчок мимо поля снимает с него фокус
                return true;
            }
            if (GUI.enabled && mouseAt.HasValue && r.Contains(Event.current.mousePosition))
            {
                mouseAt = null;
                GUIUtility.keyboardControl = 0;
                return true;
            }
            return false;
        }

        internal static bool Press(string kind, string text, Rect r)
        {
            bool hit = Hit(text, r);
            Record(kind, text, r, true);
            return hit;
        }

        internal static string Field(string text, int maxLength, char mask, Rect r)
        {
            int n = ++fields;
            if (nextName != null) { named[nextName] = 1000 + n; nextName = null; }
            if (!typeSlider && typeField == n && typeText != null && GUI.enabled)
            {
                text = maxLength > 0 && typeText.Length > maxLength ? typeText.Substring(0, maxLength) : typeText;
                typeText = null;
                GUIUtility.keyboardControl = 1000 + n;
            }
            text ??= "";
            Record(mask != '\0' ? "password " + n : "field " + n, mask != '\0' ? new string(mask, text.Length) : text, r, true);
            return text;
        }

        /// Ползунок: значение из команды slide (в пределах lo..hi), на экране с номером.
        internal static float Slider(float value, float lo, float hi, Rect r)
        {
            int n = ++sliders;
            if (typeSlider && typeField == n && typeText != null && GUI.enabled && float.TryParse(typeText, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                value = Math.Clamp(v, lo, hi);
                typeText = null;
            }
            Record("slider " + n, value.ToString("0.00", CultureInfo.InvariantCulture), r, true);
            return value;
        }

        internal static void Reset()
        {
            stack.Clear(); drawn.Clear(); named.Clear(); clickable.Clear();
            clickText = null; typeText = null; mouseAt = null; nextName = null;
            GUIUtility.keyboardControl = 0; GUI.skin = new GUISkin();
        }
    }
}
