// Stand-in for the Unity engine: a plain stand-in, not Unity. It holds only the members the plug-in
// calls, and the engine's own part (Awake on add, Update then OnGUI each frame, OnDestroy) runs on a
// clock and frame count that the host drives through Engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        // A destroyed object equals null, as Unity's objects do.
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object value && this == value;

        public override int GetHashCode() => id;

        public static void Destroy(Object value)
        {
            if (!value)
            {
                return;
            }

            if (value is GameObject holder)
            {
                foreach (var component in holder.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (value is MonoBehaviour behaviour)
            {
                Engine.Call(behaviour, "OnDestroy");
                behaviour.gameObject.components.Remove(behaviour);
            }

            value.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Unlike Unity, where a new GameObject always starts with a Transform component, this stub
        /// starts with no components at all.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
                // Only Awake runs here; Unity also calls OnEnable at this point and Start before
                // the first Update, and this stub calls neither.
                Engine.Call(behaviour, "Awake");
            }

            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }

            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// The host's side of the engine: it advances the clock and runs frames.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static int FrameCount { get; private set; }

        public static void Advance(double seconds)
        {
            Time.realtimeSinceStartupAsDouble += seconds;
        }

        /// <summary>
        /// One frame: Update on every enabled behaviour, then OnGUI for the repaint event.
        /// </summary>
        public static void Frame()
        {
            FrameCount++;
            GUI.Drawn.Clear();
            Behaviours.RemoveAll(behaviour => !behaviour);
            Send("Update");
            // Unity calls OnGUI several times a frame, once for Layout and once for Repaint at
            // least; this stub calls it once, for Repaint only.
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI");
        }

        /// <summary>
        /// Calls a message on every live, enabled behaviour; one may be destroyed by another's call.
        /// </summary>
        private static void Send(string message)
        {
            foreach (var behaviour in Behaviours.ToArray())
            {
                if (behaviour && behaviour.enabled)
                {
                    Call(behaviour, message);
                }
            }
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            var method = behaviour.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException error)
            {
                // Unity logs an exception from a message and goes on with the next behaviour.
                Console.WriteLine("[Exception] " + error.InnerException);
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Unity advances this clock on its own in real time; here it moves only when the host
        /// calls Engine.Advance.
        /// </summary>
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Unity reads and writes the system clipboard here; this stub keeps a plain string that
        /// starts empty.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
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

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public static Color white => new Color { r = 1, g = 1, b = 1, a = 1 };
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, while Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum TextureFormat
    {
        RGB24 = 3,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public enum FilterMode
    {
        Bilinear = 1,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private byte[] pending;

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The raw data as of the last Apply, bottom row first.
        /// </summary>
        public byte[] Pixels { get; private set; }

        /// <summary>
        /// Unity throws when the data size does not fit the size and format; this stub copies any
        /// array without a check.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            pending = (byte[])data.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Pixels = pending;
        }
    }

    public enum TextAnchor
    {
        MiddleCenter = 4,
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Only alignment, font size, text color and word wrap are copied, unlike Unity, which
        /// copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
            wordWrap = other.wordWrap;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public bool wordWrap { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public enum EventType
    {
        Repaint = 7,
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type { get; set; }
    }

    public static class GUI
    {
        /// <summary>
        /// What this frame drew, one line a call, so the host can print it.
        /// </summary>
        public static readonly List<string> Drawn = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Nothing is drawn: the call only adds the text to Drawn.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style)
        {
            Drawn.Add("box: " + text);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Drawn.Add("texture " + image.width + "x" + image.height);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        PageDown,
        PageUp,
        F8,
        F9,
        F10,
        OEM5,
    }

    public class KeyControl
    {
        internal int pressedOn = -1;

        public bool wasPressedThisFrame => pressedOn == Engine.FrameCount;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control))
                {
                    control = keys[key] = new KeyControl();
                }

                return control;
            }
        }

        /// <summary>
        /// The host presses a key, and it counts as pressed in the next frame only.
        /// </summary>
        public void Press(Key key)
        {
            this[key].pressedOn = Engine.FrameCount + 1;
        }
    }
}
