// Stand-in for the Unity engine, not the engine: objects, GameObjects, components and the frame loop,
// with only the members that LivePOV, its example and its tests call. Engine.Step is the stand-in's own
// entry that runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Destroys at once; a destroyed object then equals null.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => Destroyed = true;

        /// <summary>Marks the root of the object's hierarchy to survive SceneManager.LoadScene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Transform root = (target as GameObject)?.transform ?? (target as Component)?.transform;
            while (root.parent != null)
            {
                root = root.parent;
            }
            root.gameObject.Kept = true;
        }

        public static Object FindObjectOfType(Type type) => LiveComponents().FirstOrDefault(type.IsInstanceOfType);

        public static T[] FindObjectsOfType<T>() where T : Object => LiveComponents().OfType<T>().ToArray();

        private static IEnumerable<Component> LiveComponents() =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).ToList();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed;
            bool bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool Kept;

        public GameObject(string name) : this(name, new Type[0])
        {
        }

        /// <summary>A RectTransform among the types replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)Components[0];

        public int layer { get; set; }

        public bool activeInHierarchy => !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>A MonoBehaviour's Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        /// <summary>Takes its components (OnDestroy runs) and children with it.</summary>
        internal override void DestroyNow()
        {
            foreach (Component component in Components.ToArray())
            {
                if (!component.Destroyed && !(component is Transform))
                {
                    component.DestroyNow();
                }
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }
            transform.SetParent(null, false);
            Live.Remove(this);
            transform.Destroyed = true;
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            gameObject.Components.Remove(this);
            (this as MonoBehaviour)?.Call("OnDestroy");
            Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield; Engine.Step resumes it at the end of each frame.</summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(this, routine);

        /// <summary>Calls a message method such as Update, private or not, as the engine does.</summary>
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    /// <summary>A coroutine yields it to resume at the end of the frame.</summary>
    public sealed class WaitForEndOfFrame
    {
    }

    public static class Time
    {
        internal static double Elapsed;

        public static float unscaledTime => (float)Elapsed;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Insert, Delete, Home, End, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>The stand-in's own frame loop, which the host drives.</summary>
    public static class Engine
    {
        private static List<KeyValuePair<MonoBehaviour, IEnumerator>> _waiting = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                _waiting.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
            }
        }

        /// <summary>
        /// One frame: time advances, the keys are down for this frame only, Update then LateUpdate run
        /// on every active and enabled MonoBehaviour, and at the end of the frame each waiting
        /// coroutine resumes whose object is still active. Every yield waits for the end of a frame.
        /// </summary>
        public static void Step(float seconds, params KeyCode[] keysDown)
        {
            Time.Elapsed += seconds;
            Input.Down.UnionWith(keysDown);
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (behaviour != null && behaviour.isActiveAndEnabled)
                    {
                        behaviour.Call(method);
                    }
                }
            }

            List<KeyValuePair<MonoBehaviour, IEnumerator>> resumed = _waiting;
            _waiting = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
            foreach (KeyValuePair<MonoBehaviour, IEnumerator> pair in resumed)
            {
                if (pair.Key != null && pair.Key.gameObject.activeInHierarchy)
                {
                    Resume(pair.Key, pair.Value);
                }
            }
            Input.Down.Clear();
        }

        /// <summary>A fresh engine: every object destroyed, no coroutine waiting, time at 0.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in GameObject.Live.Where(g => g.transform.parent == null).ToArray())
            {
                Object.Destroy(gameObject);
            }
            _waiting.Clear();
            Time.Elapsed = 0;
        }
    }
}
