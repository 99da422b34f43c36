// Stand-in for the Unity engine (written from the project's callers, not from Unity's source):
// immediate-mode GUI. Nothing is drawn: each control of the repaint pass is recorded with its screen rect,
// kind and text, and the host's mouse and keyboard events reach the controls under them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Used = 12 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter }
    public enum FontStyle { Bold = 1 }
    public enum ScaleMode { StretchToFill }

    public sealed class Event
    {
        readonly EventType _raw;

        internal Event(EventType type)
        {
            _raw = type;
            this.type = type;
        }

        public static Event current { get; internal set; }

        public EventType type { get; private set; }
        public EventType rawType => _raw;
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public bool shift { get; internal set; }
        public bool alt { get; internal set; }
        public bool control { get; internal set; }
        public bool command { get; internal set; }
        /// <summary>
        /// The button is always 0 in this stub, even for right or middle clicks; Unity reports the
        /// mouse button that was pressed (0 left, 1 right, 2 middle).
        /// </summary>
        public int button => 0;

        /// <summary>Top-left screen pixels of the event.</summary>
        internal Vector2 screenPosition;

        /// <summary>The mouse in the current GUI space (after GUI.matrix, groups and scroll views).</summary>
        public Vector2 mousePosition => GUI.FromScreen(screenPosition);

        public void Use() => type = EventType.Used;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState();
        public RectOffset border = new RectOffset(0, 0, 0, 0), padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedHeight, fixedWidth;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            foreach (var f in typeof(GUIStyle).GetFields())
            {
                object v = f.GetValue(other);
                if (v is GUIStyleState s) v = new GUIStyleState { background = s.background, textColor = s.textColor };
                else if (v is RectOffset r) v = new RectOffset(r.left, r.right, r.top, r.bottom);
                f.SetValue(this, v);
            }
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle();
        public GUIStyle toggle = new GUIStyle(), horizontalSlider = new GUIStyle(), horizontalSliderThumb = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle(), verticalScrollbarThumb = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    /// <summary>One control of the last repaint: its rect in screen pixels (top-left origin), kind and text.</summary>
    public sealed class GUIControl
    {
        public Rect rect;
        public string kind, text;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0:0} {1:0} {2} {3}", rect.x, rect.y, kind, text);
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        static readonly GUISkin _defaultSkin = new GUISkin { name = "Default" };
        static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        static readonly Stack<(Vector2 offset, Rect clip)> _stack = new Stack<(Vector2, Rect)>();
        internal static readonly List<GUIControl> recorded = new List<GUIControl>();
        internal static readonly List<Event> queue = new List<Event>();
        static Vector2 _offset;
        static Rect _clip;
        static int _ids, _owner, _hot;
        static string _nextName, _pendingFocus;
        static bool _fieldClicked;

        public static GUISkin skin { get; set; } = _defaultSkin;
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // ---- the frame ------------------------------------------------------------

        /// <summary>Each queued event goes to the front windows first; then a repaint from the back.</summary>
        internal static void RunFrame(List<MonoBehaviour> behaviours)
        {
            var front = behaviours.OrderBy(b => b.guiDepth).ToList();
            foreach (var e in queue.ToList())
            {
                queue.Remove(e);
                Event.current = e;
                _fieldClicked = false;
                foreach (var mb in front) Call(mb, front.IndexOf(mb));
                if (e.rawType == EventType.MouseDown && !_fieldClicked) GUIUtility.keyboardControl = 0;
                if (e.rawType == EventType.MouseUp) _hot = 0;
            }
            recorded.Clear();
            Event.current = new Event(EventType.Repaint) { screenPosition = ToTopLeft(Input.mousePosition) };
            for (int i = front.Count - 1; i >= 0; i--) Call(front[i], i);
        }

        static Vector2 ToTopLeft(Vector3 p) => new Vector2(p.x, Screen.height - p.y);

        static void Call(MonoBehaviour mb, int index)
        {
            skin = _defaultSkin;
            color = Color.white;
            matrix = Matrix4x4.identity;
            _offset = Vector2.zero;
            _clip = new Rect(0, 0, Screen.width, Screen.height);
            _stack.Clear();
            _ids = 0;
            _owner = (index + 1) * 100000;
            Engine.CallOnGUI(mb);
        }

        internal static void Reset()
        {
            queue.Clear();
            recorded.Clear();
            _names.Clear();
            GUIUtility.keyboardControl = 0;
            _hot = 0;
            _pendingFocus = _nextName = null;
        }

        internal static Vector2 FromScreen(Vector2 p)
        {
            var s = matrix.scale;
            return new Vector2((p.x - matrix.offset.x) / s.x - _offset.x, (p.y - matrix.offset.y) / s.y - _offset.y);
        }

        static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x + _offset.x, r.y + _offset.y, 0));
            return new Rect(a.x, a.y, r.width * matrix.scale.x, r.height * matrix.scale.y);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0, Mathf.Min(a.yMax, b.yMax) - y));
        }

        static int NextId()
        {
            int id = _owner + ++_ids;
            if (_nextName != null)
            {
                _names[id] = _nextName;
                if (_pendingFocus == _nextName)
                {
                    GUIUtility.keyboardControl = id;
                    _pendingFocus = null;
                }
                _nextName = null;
            }
            return id;
        }

        static bool Under(Rect r, EventType type)
        {
            var e = Event.current;
            if (e == null || e.type != type) return false;
            var s = ToScreen(r);
            return s.Contains(e.screenPosition) && _clip.Contains(e.screenPosition);
        }

        static void Record(Rect r, string kind, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var s = ToScreen(r);
            if (Intersect(s, _clip).width <= 0 || Intersect(s, _clip).height <= 0) return;
            recorded.Add(new GUIControl { rect = s, kind = kind, text = text ?? "" });
        }

        // ---- controls -------------------------------------------------------------

        public static void Label(Rect position, string text) => Record(position, "label", text);
        /// <summary>
        /// The style is ignored here, so the recorded label is the same as without one; Unity draws
        /// the label with the given style's font, colours and alignment.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, "label", text);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, "box", content.text);

        /// <summary>
        /// The body is empty, so nothing is drawn or recorded for a texture; Unity draws the image
        /// into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), null);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>
        /// This stub returns true on the mouse press over the button and ignores the style. Unity's
        /// GUI.Button returns true only when the mouse is released over a button that was pressed.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            NextId();
            Record(position, "button", content.text);
            if (!Under(position, EventType.MouseDown)) return false;
            Event.current.Use();
            return true;
        }

        /// <summary>
        /// The value flips on the mouse press here; Unity's GUI.Toggle flips it when the mouse is
        /// released over the control.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text)
        {
            NextId();
            Record(position, "toggle", (value ? "[x]" : "[ ]") + text);
            if (!Under(position, EventType.MouseDown)) return value;
            Event.current.Use();
            return !value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = NextId();
            Record(position, "slider", value.ToString("0.##", CultureInfo.InvariantCulture));
            var e = Event.current;
            if (Under(position, EventType.MouseDown)) _hot = id;
            else if (!(e.type == EventType.MouseDrag && _hot == id)) return value;
            float t = Mathf.Clamp01((e.mousePosition.x - position.x) / Mathf.Max(1f, position.width));
            e.Use();
            return leftValue + (rightValue - leftValue) * t;
        }

        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, null);

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextId();
            var e = Event.current;
            text ??= "";
            if (Under(position, EventType.MouseDown))
            {
                GUIUtility.keyboardControl = id;
                _fieldClicked = true;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Backspace always removes the last character and other keys append at the end,
                // since this stub keeps no cursor or selection; Unity edits at the cursor and
                // handles arrow keys, selection and clipboard.
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character >= ' ')
                {
                    if (text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record(position, GUIUtility.keyboardControl == id ? "field*" : "field", text);
            return text;
        }

        /// <summary>
        /// No scrollbars are drawn or recorded and the mouse wheel is not handled here; Unity draws
        /// scrollbars for a view larger than the rect and scrolls on wheel and drag.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var scroll = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
            _stack.Push((_offset, _clip));
            _clip = Intersect(_clip, ToScreen(position));
            _offset += new Vector2(position.x - scroll.x, position.y - scroll.y);
            return scroll;
        }

        public static void EndScrollView() => (_offset, _clip) = _stack.Pop();

        public static void SetNextControlName(string name) => _nextName = name;

        public static void FocusControl(string name)
        {
            foreach (var kv in _names)
                if (kv.Value == name)
                {
                    GUIUtility.keyboardControl = kv.Key;
                    return;
                }
            _pendingFocus = name;
        }

        public static string GetNameOfFocusedControl() =>
            _names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";

        // ---- GUILayout's area -------------------------------------------------------

        internal static float layoutY, layoutWidth;

        internal static void BeginArea(Rect r)
        {
            Record(r, "box", "");
            _stack.Push((_offset, _clip));
            _clip = Intersect(_clip, ToScreen(r));
            _offset += new Vector2(r.x, r.y);
            layoutY = 0f;
            layoutWidth = r.width;
        }

        internal static void EndArea() => (_offset, _clip) = _stack.Pop();
    }

    /// <summary>A vertical layout inside an area: a label is a line of 20 points.</summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) => GUI.BeginArea(screenRect);
        public static void EndArea() => GUI.EndArea();

        /// <summary>
        /// Each label takes a fixed 20-point line whatever its text or style; Unity's GUILayout
        /// sizes the line from the style and wraps long text.
        /// </summary>
        public static void Label(string text)
        {
            GUI.Label(new Rect(4f, GUI.layoutY, GUI.layoutWidth - 8f, 20f), text);
            GUI.layoutY += 20f;
        }

        public static void Space(float pixels) => GUI.layoutY += pixels;
    }
}
