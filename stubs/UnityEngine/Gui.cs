/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin). There is no layout
 * and no pixels: each control drawn in a frame is written to EngineHost's screen as one line of
 * text, and input comes from what the host queued through EngineHost (a click on a caption, text
 * for the next text field). Styles and skins keep the values the plug-in sets and are not drawn.
 */
using System;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperCenter,
        MiddleCenter
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState onHover { get; private set; } = new GUIStyleState();
        public GUIStyleState onActive { get; private set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; private set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool wordWrap { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }

        public GUIStyle()
        {
        }

        /// <summary>A copy that shares nothing with the other style, so changing it leaves the other as it was.</summary>
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
            onHover = Copy(other.onHover);
            onActive = Copy(other.onActive);
            onFocused = Copy(other.onFocused);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            padding = Copy(other.padding);
            margin = Copy(other.margin);
            border = Copy(other.border);
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            wordWrap = other.wordWrap;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        private static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { background = state.background, textColor = state.textColor };
        }

        private static RectOffset Copy(RectOffset offset)
        {
            return new RectOffset(offset.left, offset.right, offset.top, offset.bottom);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin activeSkin;

        /// <summary>The engine's default skin until something sets another.</summary>
        public static GUISkin skin
        {
            get { return activeSkin ?? (activeSkin = new GUISkin { name = "Default" }); }
            set { activeSkin = value; }
        }

        /// <summary>Draws the window's contents by calling its function, and returns where it stands.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) GUILayout.Label(text, style);
            func(id);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style)
        {
            Draw(text);
        }

        /// <summary>True in the frame in which the host clicked this caption.</summary>
        public static bool Button(string text, GUIStyle style)
        {
            Draw("[ " + text + " ]");
            return TakeClick(text);
        }

        /// <summary>Returns the flipped value in the frame in which the host clicked this caption.</summary>
        public static bool Toggle(bool value, string text, GUIStyle style)
        {
            Draw((value ? "[x] " : "[ ] ") + text);
            return TakeClick(text) ? !value : value;
        }

        /// <summary>Returns the text the host typed, in that frame, and the given text otherwise.</summary>
        public static string TextField(string text, GUIStyle style)
        {
            if (EngineHost.pendingText != null)
            {
                text = EngineHost.pendingText;
                EngineHost.pendingText = null;
            }
            Draw("field: \"" + text + "\"");
            return text;
        }

        public static void BeginHorizontal()
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(GUIStyle style)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>The controls up to EndScrollView are shown indented under a "scroll view:" line.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
        {
            Draw("scroll view:");
            EngineHost.indent++;
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            EngineHost.indent = Math.Max(0, EngineHost.indent - 1);
        }

        private static void Draw(string line)
        {
            EngineHost.screen.Add(new string(' ', EngineHost.indent * 2) + line);
        }

        private static bool TakeClick(string caption)
        {
            if (EngineHost.pendingClick != caption) return false;
            EngineHost.pendingClick = null;
            return true;
        }
    }
}
