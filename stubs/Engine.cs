// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI) and TextMeshPro (TMPro), which are not
// rebuilt here: plain objects with no rendering, only the members the plugin calls, and Frames,
// which runs the engine's frame loop and lets a host read what is on screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Stubs;
using UnityEngine;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// In Unity, Destroy removes a component when given one, and waits until the end of the
        /// frame. This stub acts at once, and only on a GameObject, whose components get OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.Remove();
            }
        }

        /// <summary>
        /// Unity keeps the target across scene loads. This stub has no scenes, so the call does
        /// nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return Frames.Live<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform, as a UI object does in the engine, so UI components
            // find theirs through GetComponent.
            AddComponent<RectTransform>();
            Frames.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Frames.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal void Remove()
        {
            if (!Frames.objects.Remove(this)) return;

            foreach (Component component in components)
            {
                Frames.Send(component, "OnDestroy");
            }

            foreach (Transform child in transform.children)
            {
                child.gameObject.Remove();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unlike Unity, this stub ignores worldPositionStays. It never takes the child out of an
        /// earlier parent's list and throws on a null parent, where Unity makes the object a root.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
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
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the real window size. This stub always reports 1920 by 1080.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            return Frames.pressed == key;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        Space = 32,
        BackQuote = 96,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273,
        DownArrow,
        RightArrow,
        LeftArrow,
        F8 = 289,
        RightShift = 303,
        LeftShift,
        RightControl,
        LeftControl,
        RightAlt,
        LeftAlt
    }

    public static class PlayerPrefs
    {
        // Saved as tab-separated lines in the running program's folder, so a later run of the same
        // program reads them back.
        private static readonly string path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

        private static readonly Dictionary<string, string> values = File.Exists(path)
            ? File.ReadLines(path).Select(line => line.Split('\t', 2)).ToDictionary(pair => pair[0], pair => pair[1])
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            return values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            values[key] = value;
        }

        public static void Save()
        {
            File.WriteAllLines(path, values.Select(pair => pair.Key + "\t" + pair.Value));
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Unity returns the window's rect after any drag. Here the rect comes back unchanged and
        /// DragWindow does nothing, so windows never move.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            Frames.Draw(text);
            func(id);
            return clientRect;
        }

        public static void Box(Rect position, string text)
        {
            Frames.Draw(text);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Frames.Draw(text);
        }

        public static bool Button(Rect position, string text)
        {
            return Frames.Button(text);
        }

        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Unity's layout functions place controls. In this stub they only record text, and Space
        /// and Height options change nothing.
        /// </summary>
        public static void Space(float pixels)
        {
        }

        public static void Label(string text, GUIStyle style)
        {
            Frames.Draw(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Frames.Button(text);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }
    }

    public class GUILayoutOption
    {
    }

    public class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public class Event
    {
        // The label of the button a MouseUp event clicks.
        internal string clicked;

        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public enum EventType
    {
        MouseUp,
        KeyDown,
        Repaint,
        Used
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        // New text takes TextMeshPro's default font until another is set.
        private static readonly TMP_FontAsset defaultFont = new TMP_FontAsset { name = "LiberationSans SDF" };

        public string text { get; set; }
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TMP_FontAsset font { get; set; } = defaultFont;
    }

    public enum TextAlignmentOptions
    {
        Center
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }
}

namespace Stubs
{
    // The engine's frame loop: each frame sets the unscaled time, calls Update on every live
    // behaviour, then OnGUI once with the frame's input event, if any, and once with Repaint.
    public static class Frames
    {
        // Frames of 1/64 s add up exactly in a float, so waits read back to the millisecond.
        private const float Step = 1f / 64f;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static KeyCode? pressed;

        // What the last Repaint pass drew: window and box titles, labels, and buttons as [label].
        public static List<string> Drawn { get; } = new List<string>();

        public static IEnumerable<T> Live<T>()
        {
            return objects.SelectMany(gameObject => gameObject.components).OfType<T>();
        }

        public static void Wait(float seconds)
        {
            while (seconds > 0f)
            {
                float step = Math.Min(seconds, Step);
                Run(step, null);
                seconds -= step;
            }
        }

        public static void Press(KeyCode key)
        {
            pressed = key;
            Run(0f, new Event { type = EventType.KeyDown, keyCode = key });
            pressed = null;
        }

        public static void Click(string label)
        {
            Run(0f, new Event { type = EventType.MouseUp, clicked = label });
        }

        private static void Run(float seconds, Event input)
        {
            Time.unscaledDeltaTime = seconds;
            Broadcast("Update");

            if (input != null)
            {
                Event.current = input;
                Broadcast("OnGUI");
            }

            Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>().ToList())
            {
                Send(behaviour, message);
            }
        }

        internal static void Send(object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(target, null);
        }

        internal static void Draw(string text)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Drawn.Add(text);
            }
        }

        internal static bool Button(string text)
        {
            Draw("[" + text + "]");
            return Event.current.type == EventType.MouseUp && Event.current.clicked == text;
        }
    }
}
