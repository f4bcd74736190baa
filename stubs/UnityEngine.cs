// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI, TMPro): the members the plug-in
// and its host stand-ins call, with real maths, a component model and a frame loop. Not the engine, no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        /// <summary>The shortest signed difference from one angle to another, in degrees (-180..180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float d = (target - current) % 360f;
            if (d > 180f) d -= 360f;
            if (d <= -180f) d += 360f;
            return d;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#rrggbb" or "#rrggbbaa".</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default(Color);
            // Only the 6- and 8-digit hex forms are read; Unity also accepts 3- and 4-digit forms
            // and colour names such as "red".
            if (html == null || !html.StartsWith("#") || (html.Length != 7 && html.Length != 9)
                || !uint.TryParse(html.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            if (html.Length == 7) v = (v << 8) | 0xff;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xff) / 255f, ((v >> 8) & 0xff) / 255f, (v & 0xff) / 255f);
            return true;
        }
    }

    /// <summary>A seeded xorshift128 generator: the same seed gives the same sequence.</summary>
    public static class Random
    {
        public struct State { internal uint a, b, c, d; }

        public static State state;

        /// <summary>
        /// Starts from seed 0, so runs repeat unless reseeded; Unity picks a varying seed at
        /// startup.
        /// </summary>
        static Random() { InitState(0); }

        public static void InitState(int seed)
        {
            uint s = (uint)seed;
            state.a = s;
            state.b = s = s * 1812433253u + 1u;
            state.c = s = s * 1812433253u + 1u;
            state.d = s * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = state.a ^ (state.a << 11);
            state.a = state.b; state.b = state.c; state.c = state.d;
            return state.d = state.d ^ (state.d >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>A number from 0 to 1, both included.</summary>
        public static float value => (Next() & 0x7fffff) / (float)0x7fffff;

        public static float Range(float min, float max) => min + (max - min) * value;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, 2f * Mathf.PI), r = (float)Math.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }
    }

    public static class Time
    {
        public static float time, deltaTime;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    /// <summary>
    /// There is no == overload, so a destroyed object still compares unequal to null, unlike Unity,
    /// where it compares equal.
    /// </summary>
    public class Object
    {
        string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }

        /// <summary>A copy of a game object with copies of its components and children, under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        static GameObject Copy(GameObject original)
        {
            GameObject go = new GameObject(original.name) { m_active = original.m_active };
            go.m_components.Clear();
            foreach (Component c in original.m_components)
                go.Attach(c.Copy());
            foreach (Transform child in original.transform)
                Copy(child.gameObject).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>
        /// Only a GameObject is handled, and at once: it is detached and deactivated while its
        /// children stay attached, and a component passed alone is ignored; Unity also destroys
        /// components, and it does so at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.m_active = false;
                foreach (Component c in go.m_components)
                    MonoBehaviour.s_live.Remove(c as MonoBehaviour);
            }
        }
    }

    /// <summary>A blank, named placeholder image.</summary>
    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t))
                    AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public void SetActive(bool value) { m_active = value; }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));

        /// <summary>Joins a component to this object and, like the engine, calls its Awake.</summary>
        internal Component Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            // Awake runs even when the object is inactive, whereas Unity waits until the object is
            // activated.
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.s_live.Add(b);
                MonoBehaviour.Call(b, "Awake");
            }
            return c;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() where T : class => m_gameObject.GetComponent<T>();
        /// <summary>
        /// A shallow copy shares lists and other reference fields with the original, whereas
        /// Unity's Instantiate copies serialized fields and redirects references that point inside
        /// the copied hierarchy.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Transform : Component, IEnumerable
    {
        Transform m_parent;
        List<Transform> m_children = new List<Transform>();
        public Vector3 position;

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain world value with no local space,
        /// so reparenting never moves or offsets a child.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(0, this);
        }

        /// <summary>
        /// Matches only direct children by exact name, whereas Unity's Find also follows paths such
        /// as "a/b".
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        internal override Component Copy()
        {
            Transform t = (Transform)base.Copy();
            t.m_parent = null;
            t.m_children = new List<Transform>();
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta, anchorMin, anchorMax, pivot;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        internal static void Call(MonoBehaviour b, string method)
        {
            for (Type t = b.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(b, null); return; }
            }
        }

        /// <summary>Runs one frame: advances Time, then calls Update on every active behaviour.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Only each object's own active flag is checked, not its parents' as with Unity's
            // activeInHierarchy, and Start is never called.
            foreach (MonoBehaviour b in s_live.ToArray())
                if (b.enabled && b.gameObject.activeSelf)
                    Call(b, "Update");
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { m_calls.Add(call); }
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class LayoutGroup : Behaviour { }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.Behaviour
    {
        public string text = "";
        public int caretPosition;
    }
}
