// Stand-in for Unity's objects (UnityEngine.Object, GameObject, Component, Behaviour and
// MonoBehaviour): the scene's hierarchy, components, activation, copying and destruction, with
// the engine's messages (Awake, OnDestroy) found by name as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal static readonly List<Object> PendingDestroy = new List<Object>();

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scene loads here, so every object already lives for the whole run.
        }

        // Removed at the end of the frame, with its children and components.
        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj))
            {
                PendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.Destroyed();
                return;
            }

            var go = (GameObject)obj;
            go.transform.SetParent(null, false);
            Transform.Roots.Remove(go.transform);
            foreach (var t in go.GetComponentsInChildren<Transform>(true).Reverse())
            {
                foreach (var part in t.gameObject.components)
                {
                    part.Destroyed();
                }

                t.gameObject.destroyed = true;
            }
        }

        internal static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                var obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyImmediate(obj);
            }
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original.transform, parent, map);
            // Fields that point inside the copied hierarchy are pointed at the copy's parts.
            foreach (var pair in map)
            {
                if (pair.Key is GameObject)
                {
                    continue;
                }

                // Every instance field not marked NonSerialized is copied here, private ones
                // included, whereas Unity's Instantiate copies only serialized fields (public ones
                // or those marked SerializeField) and leaves the rest at their defaults.
                for (var type = pair.Key.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized)
                        {
                            continue;
                        }

                        var value = f.GetValue(pair.Key);
                        if (value is Object o && o != null && map.TryGetValue(o, out var mapped))
                        {
                            value = mapped;
                        }
                        else if (value is UnityEventBase)
                        {
                            // Listeners added at run time are not copied, as in Unity.
                            value = Activator.CreateInstance(value.GetType());
                        }

                        // A field holding a list or another plain object is handed over by
                        // reference, so the original and the copy share it; Unity serializes such
                        // fields and gives the copy its own instance.
                        f.SetValue(pair.Value, value);
                    }
                }
            }

            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.name = original.name + "(Clone)";
            copy.Activated();
            return copy.gameObject;
        }

        private static Transform Copy(Transform original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, original is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.activeSelf = original.gameObject.activeSelf;
            go.layer = original.gameObject.layer;
            go.transform.SetParent(parent, false);
            map[original.gameObject] = go;
            map[original] = go.transform;
            foreach (var part in original.gameObject.components)
            {
                if (!(part is Transform))
                {
                    var c = (Component)Activator.CreateInstance(part.GetType(), true);
                    c.gameObject = go;
                    go.components.Add(c);
                    map[part] = c;
                }
            }

            foreach (Transform child in original)
            {
                Copy(child, go.transform, map);
            }

            return go.transform;
        }
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => t == typeof(RectTransform) || typeof(Canvas).IsAssignableFrom(t)
                || typeof(UI.Graphic).IsAssignableFrom(t) || typeof(UI.Selectable).IsAssignableFrom(t));
            this.components.Add(rect ? new RectTransform { gameObject = this } : new Transform { gameObject = this });
            Transform.Roots.Add(transform);
            foreach (var t in components)
            {
                if (t != typeof(RectTransform))
                {
                    AddComponent(t);
                }
            }
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        /// <summary>
        /// The parent's activity is read through the live chain on every call, so nothing is
        /// cached.
        /// </summary>
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }

            activeSelf = value;
            transform.Activated();
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour b)
            {
                b.Awaken();
            }

            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            // Only the starting object's own activeSelf is checked here, so it is searched even
            // when a parent is inactive; Unity checks activeInHierarchy and finds nothing there
            // when includeInactive is false.
            if (!includeInactive && !t.gameObject.activeSelf)
            {
                return;
            }

            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t)
            {
                Collect(child, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            // Parents are walked here whether active or not; Unity's GetComponentInParent without
            // includeInactive skips inactive objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }

            return default;
        }
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject owner;

        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void Destroyed()
        {
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag in this stub; Unity also sends OnEnable or
        /// OnDisable to a behaviour on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] private bool awake;
        [NonSerialized] internal bool started;

        // Calls the engine message of that name, when the behaviour's class has one.
        internal void Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = m;
            }

            try
            {
                m?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception from a message and goes on with the frame.
                Console.WriteLine($"[Error  :Unity] {GetType().Name}.{message}: {e.InnerException}");
            }
        }

        internal void Awaken()
        {
            if (!awake)
            {
                awake = true;
                Send("Awake");
            }
        }

        internal override void Destroyed()
        {
            if (awake && !destroyed)
            {
                Send("OnDestroy");
            }

            base.Destroyed();
        }
    }
}
