// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI (IMGUI) with no screen. Each
// frame PlayerLoop calls every OnGUI once per event: a Layout and an input pass for each input
// event of the frame, then Layout and Repaint. Controls take control IDs, hot and keyboard
// control as Unity's do: a button fires on the mouse-up inside the rect it was pressed in, text
// fields keep a TextEditor and are edited by key events, scroll views take the wheel, groups and
// GUI.matrix move coordinates. What the Repaint pass draws is recorded with screen rectangles
// (GUI.drawn). Text is measured with a fixed-pitch model scaled by font size.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Runs OnGUI code without a screen. Frame replays each input event of the frame, then a final
    /// Layout and Repaint, to every active behaviour. Before each call it resets the shared static
    /// GUI state (matrix, colours, enabled, depth, group stack, offset), and afterwards it records
    /// the depth the view leaves behind, which orders the next pass. Control IDs restart at (index
    /// + 1) * 100000 for each view on each pass, so a view that calls the same controls in the same
    /// order gets the same IDs in every pass. That lets hotControl, keyboardControl and the
    /// TextEditor states keyed by those IDs carry input from one pass to the next. Controls record
    /// into GUI.drawn only on Repaint.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public sealed class ExitGUIException : Exception { }

    public sealed class Event
    {
        EventType m_Type; bool typed;
        public static Event current { get; internal set; }
        public EventType type { get => m_Type; set { m_Type = value; if (!typed) { rawType = value; typed = true; } } }
        public EventType rawType { get; private set; }
        internal Vector2 screenPosition;
        /// <summary>In the coordinates of the current group, scroll view and GUI.matrix.</summary>
        public Vector2 mousePosition { get => GUI.ToGui(screenPosition); internal set => screenPosition = value; }
        public Vector2 delta { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        public int button { get; internal set; }
        public int clickCount { get; internal set; }
        internal EventModifiers modifiers;
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isMouse => m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove || m_Type == EventType.MouseDrag;
        public void Use() { m_Type = EventType.Used; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal int horizontal => left + right;
        internal int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public string tooltip { get; set; }
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }

        int Size => fontSize > 0 ? fontSize : 13;
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.53f);
        /// <summary>Ascent plus descent of the model font: 1.15 times the font size, rounded.</summary>
        public float lineHeight => Mathf.Round(Size * 1.15f);
        string Visible(string text) => richText ? Regex.Replace(text ?? "", "</?(b|i|color|size)(=[^>]*)?>", "") : text ?? "";

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Visible(content?.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth + padding.horizontal, h = lines.Length * lineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : Mathf.Ceil(w), fixedHeight > 0 ? fixedHeight : h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            return Lines(Visible(content?.text), width - padding.horizontal) * lineHeight + padding.vertical;
        }

        int Lines(string text, float width)
        {
            if (!wordWrap || width <= 0) return text.Split('\n').Length;
            int perLine = Math.Max(1, (int)(width / CharWidth)), count = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                int used = 0; count++;
                foreach (var word in paragraph.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine) { used = need; continue; }
                    if (used > 0) count++;
                    used = word.Length; while (used > perLine) { count++; used -= perLine; }
                }
            }
            return count;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle textField { get; } = new GUIStyle { clipping = TextClipping.Clip, padding = new RectOffset(3, 3, 1, 2) };
        public GUIStyle horizontalSlider { get; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    /// <summary>Editing state of a text field, kept per control through GUIUtility.GetStateObject.</summary>
    public sealed class TextEditor
    {
        public int controlID;
        public Rect position { get; internal set; }
        internal int cursorIndex = -1;
    }

    public static class GUIUtility
    {
        static readonly Dictionary<KeyValuePair<Type, int>, object> states = new Dictionary<KeyValuePair<Type, int>, object>();
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// The copy buffer is only kept in memory in this stub, unlike Unity, which reads and
        /// writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static void ExitGUI() => throw new ExitGUIException();
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.ToScreen(guiPoint);
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static object GetStateObject(Type t, int controlID)
        {
            var key = new KeyValuePair<Type, int>(t, controlID);
            if (!states.TryGetValue(key, out var state)) { states[key] = state = Activator.CreateInstance(t); if (state is TextEditor e) e.controlID = controlID; }
            return state;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static readonly GUISkin defaultSkin = new GUISkin();
        static readonly Stack<KeyValuePair<Vector2, Rect>> groups = new Stack<KeyValuePair<Vector2, Rect>>();
        static readonly Dictionary<string, int> named = new Dictionary<string, int>();
        internal static readonly List<string> drawn = new List<string>();
        static Vector2 offset; static int nextId; static string nextName;
        public static GUISkin skin => defaultSkin;
        /// <summary>
        /// color and backgroundColor are stored and reset for each call but never tint what is
        /// drawn here, unlike Unity, which tints controls with them.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; private set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint3x4(p + offset);
        internal static Vector2 ToGui(Vector2 screen) => matrix.InversePoint2D(screen) - offset;

        /// <summary>Runs the IMGUI passes of one frame over the behaviours that have OnGUI.</summary>
        internal static void Frame(List<Behaviour> views)
        {
            var depths = new Dictionary<Behaviour, int>();
            var passes = new List<Event>();
            foreach (var e in Input.events) { passes.Add(new Event { type = EventType.Layout, mousePosition = e.screenPosition }); passes.Add(e); }
            var last = Input.mousePosition;
            passes.Add(new Event { type = EventType.Layout, mousePosition = new Vector2(last.x, Screen.height - last.y) });
            passes.Add(new Event { type = EventType.Repaint, mousePosition = new Vector2(last.x, Screen.height - last.y) });
            foreach (var e in passes)
            {
                if (e.type == EventType.Repaint) { drawn.Clear(); tooltip = ""; }
                // Input goes to the frontmost (lowest depth) first; Repaint draws the back first.
                var order = views.Select((v, i) => new { v, i, d = depths.TryGetValue(v, out int d) ? d : 0 });
                order = e.type == EventType.Repaint ? order.OrderByDescending(o => o.d).ThenBy(o => o.i) : order.OrderBy(o => o.d).ThenBy(o => o.i);
                foreach (var o in order.ToList())
                {
                    if (!o.v.isActiveAndEnabled) continue;
                    Event.current = e; matrix = Matrix4x4.identity; color = Color.white; backgroundColor = Color.white; enabled = true; changed = false; depth = 0;
                    groups.Clear(); offset = Vector2.zero; nextId = (o.i + 1) * 100000; nextName = null;
                    try { PlayerLoop.Send(o.v, "OnGUI"); } catch (ExitGUIException) { }
                    depths[o.v] = depth;
                }
            }
            Event.current = null;
        }

        static int Id()
        {
            int id = ++nextId;
            if (nextName != null) { named[nextName] = id; nextName = null; }
            return id;
        }

        static bool Mouse(Event e, Rect r) => r.Contains(e.mousePosition) && groups.All(g => g.Value.Contains(e.screenPosition));

        static void Draw(string kind, Rect r, string text)
        {
            if (Event.current?.type != EventType.Repaint) return;
            Vector2 a = ToScreen(new Vector2(r.x, r.y)), b = ToScreen(new Vector2(r.xMax, r.yMax));
            // What a group or scroll view clips away entirely is not drawn.
            if (groups.Count > 0) { var c = groups.Peek().Value; if (Math.Max(a.x, b.x) <= c.xMin || Math.Min(a.x, b.x) >= c.xMax || Math.Max(a.y, b.y) <= c.yMin || Math.Min(a.y, b.y) >= c.yMax) return; }
            drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.#}, {2:0.#}, {3:0.#}, {4:0.#}) {5}", kind, Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y), text));
        }

        static void Hover(Rect r, GUIContent c) { var e = Event.current; if (e.type == EventType.Repaint && c.tooltip.Length > 0 && Mouse(e, r)) tooltip = c.tooltip; }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        /// <summary>
        /// The style argument is ignored here, unlike Unity, which lays out and draws the content
        /// with it; the controls below ignore their styles in the same way.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Hover(position, content); Draw("Label", position, content.text); }
        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Hover(position, content); Draw("Box", position, content.text); }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored here, unlike Unity, which fits and blends the image
        /// by them.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { if (image != null) Draw("Texture", position, image.name); }
        /// <summary>
        /// texCoords is ignored here, unlike Unity, which draws only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => DrawTexture(position, image);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Hover(position, content); Draw("Button", position, content.text); return Click(Id(), position); }

        /// <summary>True on the mouse-up inside the rect that took the mouse-down.</summary>
        static bool Click(int id, Rect r)
        {
            var e = Event.current;
            if (e.type == EventType.MouseDown && enabled && Mouse(e, r)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                if (Mouse(e, r)) { changed = true; return true; }
            }
            return false;
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.button);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.button);
        /// <summary>
        /// Toggle never sets GUI.tooltip in this stub, unlike Unity, which reports a hovered
        /// toggle's tooltip as it does for other controls.
        /// </summary>
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style) { Draw(value ? "Toggle[x]" : "Toggle[ ]", position, content.text); return Click(Id(), position) ? !value : value; }

        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style) => SelectionGrid(position, selected, texts, texts.Length, style);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style)
        {
            int rows = Math.Max(1, (texts.Length + xCount - 1) / Math.Max(1, xCount));
            float w = position.width / Math.Max(1, xCount), h = position.height / rows;
            for (int i = 0; i < texts.Length; i++)
            {
                var r = new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h);
                Draw(i == selected ? "Selected" : "Button", r, texts[i]);
                if (Click(Id(), r)) selected = i;
            }
            return selected;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = Id(); var e = Event.current;
            Draw("Slider", position, value.ToString(CultureInfo.InvariantCulture));
            if (e.type == EventType.MouseDown && enabled && Mouse(e, position)) GUIUtility.hotControl = id;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && GUIUtility.hotControl == id)
            {
                value = Mathf.Lerp(leftValue, rightValue, position.width > 0 ? (e.mousePosition.x - position.x) / position.width : 0f); changed = true; e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            return value;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, false, '\0');
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, true, '\0');
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Edit(position, password, maxLength, false, maskChar);

        /// <summary>
        /// A click in the field gives it keyboard control; while it has it, key events edit the
        /// text at the editor's cursor: characters insert, Backspace/Delete remove, arrows, Home
        /// and End move.
        /// </summary>
        static string Edit(Rect r, string text, int maxLength, bool multiline, char mask)
        {
            int id = Id(); var e = Event.current; text = text ?? "";
            Draw(mask != '\0' ? "PasswordField" : multiline ? "TextArea" : "TextField", r, mask != '\0' ? new string(mask, text.Length) : text);
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id); editor.position = r;
            if (e.type == EventType.MouseDown && enabled && Mouse(e, r)) { GUIUtility.keyboardControl = id; editor.cursorIndex = text.Length; e.Use(); return text; }
            if (e.type != EventType.KeyDown || GUIUtility.keyboardControl != id || !enabled) return text;
            // Only the keys handled below are supported: there is no selection and no copy, cut or
            // paste, unlike Unity's text fields.
            int at = editor.cursorIndex < 0 || editor.cursorIndex > text.Length ? text.Length : editor.cursorIndex;
            string before = text;
            if (e.keyCode == KeyCode.Backspace) { if (at > 0) { text = text.Remove(at - 1, 1); at--; } }
            else if (e.keyCode == KeyCode.Delete) { if (at < text.Length) text = text.Remove(at, 1); }
            else if (e.keyCode == KeyCode.LeftArrow) at = Math.Max(0, at - 1);
            else if (e.keyCode == KeyCode.RightArrow) at = Math.Min(text.Length, at + 1);
            else if (e.keyCode == KeyCode.Home) at = 0;
            else if (e.keyCode == KeyCode.End) at = text.Length;
            else if (e.character != '\0' && (e.character >= ' ' || multiline && e.character == '\n')) { text = text.Insert(at, e.character.ToString()); at++; }
            else return text;
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            editor.cursorIndex = Math.Min(at, text.Length); e.Use();
            if (text != before) changed = true;
            return text;
        }

        public static void BeginGroup(Rect position) => Push(position, new Vector2(position.x, position.y));
        public static void EndGroup() => Pop();
        static void Push(Rect clip, Vector2 shift)
        {
            Vector2 a = ToScreen(new Vector2(clip.x, clip.y)), b = ToScreen(new Vector2(clip.xMax, clip.yMax));
            groups.Push(new KeyValuePair<Vector2, Rect>(offset, Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y))));
            offset += shift;
        }
        static void Pop() { if (groups.Count > 0) offset = groups.Pop().Key; }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalSlider, skin.verticalScrollbar);

        /// <summary>The wheel over the view scrolls it, kept within the content's overhang.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && Mouse(e, position))
            {
                scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x + e.delta.x * 20f, 0f, Math.Max(0f, viewRect.width - position.width)), Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Math.Max(0f, viewRect.height - position.height)));
                e.Use();
            }
            // No scrollbars are drawn or dragged in this stub, unlike Unity, which shows them when
            // viewRect is larger than position or when they are asked for; here only the wheel
            // moves the view.
            Push(position, new Vector2(position.x - scrollPosition.x - viewRect.x, position.y - scrollPosition.y - viewRect.y));
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();

        /// <summary>Draws the window and runs its function in window coordinates; input outside it is ignored.</summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content) => ModalWindow(id, clientRect, func, content?.text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            Box(clientRect, text);
            var e = Event.current;
            if ((e.isMouse || e.type == EventType.ScrollWheel) && !clientRect.Contains(e.mousePosition)) e.Use();
            BeginGroup(clientRect);
            try { func(id); } finally { EndGroup(); }
            return clientRect;
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => GUIUtility.keyboardControl = !string.IsNullOrEmpty(name) && named.TryGetValue(name, out int id) ? id : 0;
        public static string GetNameOfFocusedControl() => named.FirstOrDefault(p => p.Value == GUIUtility.keyboardControl && p.Value != 0).Key ?? "";
    }
}
