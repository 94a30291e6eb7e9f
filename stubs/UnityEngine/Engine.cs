/*
 * Stand-in for the Unity engine (UnityEngine): objects, game objects and components, the messages
 * the engine sends to components, keyboard input, the screen size and the log. It holds only what
 * the plug-in, the example host and the other stand-ins call. There is no renderer: a frame is
 * run by the host through EngineHost, and what the plug-in draws is kept as text (see Gui.cs).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Destroying a GameObject sends OnDestroy to its components and takes it out of the scene.</summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject == null || !GameObject.live.Remove(gameObject)) return;
            foreach (Component component in gameObject.components.ToArray())
            {
                EngineHost.Send(component, "OnDestroy");
            }
        }

        /// <summary>A copy of the object: fields that hold other objects share them with the original.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.MemberwiseClone();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        /// <summary>Constructs the component on this object and sends it Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            EngineHost.Send(component, "Awake");
            return component;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name)
        {
            this.name = name;
        }
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] pixels;
        private readonly int width;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        /// <summary>Uploads the pixels to the GPU in the engine; with no renderer there is nothing to do.</summary>
        public void Apply()
        {
        }
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        internal static KeyCode pressed;

        /// <summary>True only during the frame in which the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return key != KeyCode.None && key == pressed;
        }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    /// <summary>The game's log is its standard output.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        /// <summary>Halves round to the even neighbour, as in the engine.</summary>
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
    }

    public sealed class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    /// <summary>
    /// The host's side of the engine, which the real engine keeps to itself: it runs frames, with
    /// a key pressed, a click queued on a control's caption or text queued for the next text field,
    /// and keeps the screen, the controls drawn in the last frame, one line each.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<string> screen = new List<string>();
        internal static string pendingClick;
        internal static string pendingText;
        internal static int indent;

        public static IList<string> Screen { get { return screen.AsReadOnly(); } }

        /// <summary>Queues a click on the control captioned so, for the next frame.</summary>
        public static void Click(string caption)
        {
            pendingClick = caption;
        }

        /// <summary>Queues text for the next text field drawn, for the next frame.</summary>
        public static void Type(string text)
        {
            pendingText = text ?? string.Empty;
        }

        /// <summary>
        /// One frame: Update, then OnGUI, to each component of each live game object. As in the
        /// engine, OnGUI runs once for the input event (the queued click or text, dropped after it
        /// when no control took it) and once more to repaint, which is what the screen keeps.
        /// </summary>
        public static void RunFrame(KeyCode pressed = KeyCode.None)
        {
            Input.pressed = pressed;
            try
            {
                List<Component> components = new List<Component>();
                foreach (GameObject gameObject in GameObject.live.ToArray()) components.AddRange(gameObject.components);
                foreach (Component component in components) Send(component, "Update");
                for (int pass = 0; pass < 2; pass++)
                {
                    screen.Clear();
                    indent = 0;
                    foreach (Component component in components) Send(component, "OnGUI");
                    pendingClick = null;
                    pendingText = null;
                }
            }
            finally
            {
                Input.pressed = KeyCode.None;
                pendingClick = null;
                pendingText = null;
            }
        }

        /// <summary>The engine calls its messages by name, private methods included.</summary>
        internal static void Send(Component component, string message)
        {
            for (System.Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (method != null)
                {
                    try { method.Invoke(component, null); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    return;
                }
            }
        }
    }
}
