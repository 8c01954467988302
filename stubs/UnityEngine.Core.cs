// Stand-in for the UnityEngine engine (not available here): objects, components, the frame loop,
// time, keys and the other engine services that the mod calls. The engine's loop is EngineLoop.Step,
// which the host part (the example or a test) calls once a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int nextId = 1;
        private readonly int id;
        internal bool destroyed;

        public string name { get; set; }

        protected Object() { id = nextId++; Live.Add(this); }

        public int GetInstanceID() => id;

        // The engine's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Destroys at once in this stub and leaves child objects alone; Unity delays destruction
        /// to the end of the current frame and destroys a GameObject's children with it.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
            }
            else if (o is Component c)
            {
                EngineLoop.Invoke(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
            Live.Remove(o);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeInHierarchy { get; set; } = true;

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Creates the component and runs its Awake (private ones too), as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            // The name is copied once here; in Unity a component's name is its GameObject's name,
            // so later renames are shared.
            c.name = name;
            components.Add(c);
            EngineLoop.Invoke(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }

        internal IEnumerable<Component> Components => components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        /// <summary>
        /// Records the parent only and ignores worldPositionStays; child positions here never
        /// follow the parent, unlike Unity.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { parent = p; }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x.parent) if (x == t) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The engine's frame loop, driven by the host part.
    public static class EngineLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Invoke(object target, string method)
        {
            Type t = target.GetType();
            if (!methods.TryGetValue((t, method), out MethodInfo m))
            {
                for (Type x = t; x != null && m == null; x = x.BaseType)
                    m = x.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(t, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Unity] Exception in " + t.Name + "." + method + ": " + e.InnerException); }
        }

        // One frame: advances Time, then runs FixedUpdate, Update and OnGUI (a Repaint) on every
        // live, enabled MonoBehaviour.
        public static void Step(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            // FixedUpdate runs exactly once per Step in this stub; Unity runs it at a fixed
            // interval, zero or more times per frame.
            Run("FixedUpdate");
            Run("Update");
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            // OnGUI gets one Repaint event per frame here; Unity also calls it for Layout and
            // input events.
            Run("OnGUI");
            Event.current = null;
            Input.EndFrame();
        }

        private static void Run(string method)
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is MonoBehaviour b && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Invoke(b, method);
        }
    }

    public enum KeyCode
    {
        None = 0, E = 101, Q = 113, F7 = 288, F8 = 289, F9 = 290, F10 = 291, Mouse0 = 323, Mouse1 = 324,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // Key state set by the host part: down only in the frame of the press.
        public static void Press(KeyCode k) { if (held.Add(k)) pressed.Add(k); }
        public static void Release(KeyCode k) { held.Remove(k); }
        internal static void EndFrame() { pressed.Clear(); }

        // Set by the host part to play a game whose legacy input is switched off: every read throws it.
        public static Exception Failure { get; set; }

        public static bool GetKey(KeyCode k) => Failure == null ? held.Contains(k) : throw Failure;
        public static bool GetKeyDown(KeyCode k) => Failure == null ? pressed.Contains(k) : throw Failure;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public enum SystemLanguage { Chinese, ChineseSimplified, ChineseTraditional, English }

    public static class Application
    {
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras => Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.enabled).ToArray();
        /// <summary>
        /// Returns the first enabled camera, whatever its tag; Unity's Camera.main only returns a
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();
    }

    public enum EventType { Repaint }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }
}
