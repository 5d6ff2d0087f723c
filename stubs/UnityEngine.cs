// Stand-in for the Unity engine: the members the plug-in calls, and a frame loop (Engine.Run) for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Does nothing here; in Unity this keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public readonly string name;
        private readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            Engine.live.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in components) if (c is T) return (T)c;
            return null;
        }

        public Component[] GetComponents() { return components.ToArray(); }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) { Engine.Step(routine); }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    // The engine's frame loop, which the host drives.
    public static class Engine
    {
        public const float FrameLength = 1f / 64f;
        internal static readonly List<Component> live = new List<Component>();
        private static readonly Dictionary<IEnumerator, float> routines = new Dictionary<IEnumerator, float>();

        // Lets the seconds pass in frames: time advances, due coroutines resume, then OnGUI runs.
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Time.time += FrameLength;
                foreach (KeyValuePair<IEnumerator, float> r in new List<KeyValuePair<IEnumerator, float>>(routines))
                    if (r.Value <= Time.time) Step(r.Key);
                GUI.labels.Clear();
                foreach (Component c in live.ToArray()) Call(c, "OnGUI");
            }
        }

        // Runs a coroutine to its next yield and sets when it resumes.
        internal static void Step(IEnumerator routine)
        {
            if (!routine.MoveNext()) { routines.Remove(routine); return; }
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            routines[routine] = Time.time + (wait != null ? wait.seconds : 0f);
        }

        internal static void Call(Component c, string method)
        {
            MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) m.Invoke(c, null);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are settable here and start at 1920×1080, while in Unity they are
        /// read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator -(Vector3 v) { return new Vector3(-v.x, -v.y, -v.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax { get { return y + height; } }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter }
    public enum TextClipping { Overflow }

    public class Font : Object
    {
        /// <summary>
        /// Ignores the font names and size and returns an empty Font, whereas Unity builds a font
        /// from installed OS fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) { return new Font(); }
    }

    public class Texture2D : Object
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public TextClipping clipping;
        public Font font;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping; font = other.font; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // Draws nothing: each label of the last frame is kept so that a run can show the screen.
    public static class GUI
    {
        public class Drawn { public Rect rect; public string text; public Color color; }

        public static readonly List<Drawn> labels = new List<Drawn>();
        public static Color color = new Color(1f, 1f, 1f);
        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// DrawTexture draws nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }
        /// <summary>
        /// Draws nothing, unlike Unity; it only records the rectangle, the text and the GUI.color
        /// current at the call.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { labels.Add(new Drawn { rect = position, text = text, color = color }); }
    }
}
