// Stand-in for Unity's engine core (UnityEngine.CoreModule): objects (== null once destroyed),
// GameObjects, components, transforms, the MonoBehaviour lifecycle and coroutines, stepped by Frames
// instead of a player loop, and Debug.LogException.
// A plain stand-in: no rendering, no scenes, no serialization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = "";

        public Object() { Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at once, not at the end of the frame as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            // A Transform is destroyed like any component here; Unity refuses to destroy a
            // Transform and logs an error instead.
            if (obj is null || obj.destroyed) return;
            obj.OnDestroying();
            obj.destroyed = true;
            Live.Remove(obj);
        }
        internal virtual void OnDestroying() { }

        private static bool Alive(Object o, FindObjectsInactive inactive) =>
            !o.destroyed && (inactive == FindObjectsInactive.Include || !(o is Component c) || c.gameObject.activeInHierarchy);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(o => Alive(o, inactive)).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode) =>
            Live.Where(o => type.IsInstanceOfType(o) && Alive(o, inactive)).ToArray();
        public static Object FindFirstObjectByType(Type type) => FindObjectsByType(type, FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        private readonly Transform _transform;
        public Transform transform => destroyed ? throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.") : _transform;
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Attach(this);
            components.Add(_transform);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) transform.ActiveChanged();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here; Unity's GetComponentInParent skips inactive
            // GameObjects unless includeInactive is true.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void OnDestroying()
        {
            foreach (var child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (var c in components.ToList()) Destroy(c);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public new string name => _gameObject.name;

        internal void Attach(GameObject go) => _gameObject = go;
        internal virtual void Activate() { }
        internal override void OnDestroying() { _gameObject.components.Remove(this); }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren<Component>().FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    /// <summary>A routine and what it waits for: a frame after <c>frame</c>, <c>time</c> reached, and the frame's end or not.</summary>
    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal bool done, endOfFrame;
        internal int frame;
        internal float time;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal override void Activate()
        {
            if (!awoken) { awoken = true; Frames.Register(this); Call("Awake"); }
            if (enabled) Call("OnEnable");
        }
        internal override void OnDestroying()
        {
            if (awoken && isActiveAndEnabled) Call("OnDisable");
            if (awoken) Call("OnDestroy");
            coroutines.Clear();
            base.OnDestroying();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string method)
        {
            if (Methods.TryGetValue((type, method), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, method)] = m;
        }
        internal void Call(string method)
        {
            var m = Find(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // No active check is made here; Unity does not start a coroutine on an inactive
            // GameObject and logs an error instead.
            var co = new Coroutine { routine = routine };
            coroutines.Add(co);
            Frames.Advance(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in Children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }
        internal void ActiveChanged()
        {
            bool active = gameObject.activeInHierarchy;
            foreach (var c in gameObject.components.ToList())
                if (active) c.Activate(); else if (c is MonoBehaviour mb && mb.awoken && mb.enabled) mb.Call("OnDisable");
            foreach (var child in Children.ToList()) if (child.gameObject.activeSelf) child.ActiveChanged();
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }

    public static class Debug
    {
        /// <summary>
        /// Unity's Debug has no such event; its log callback is Application.logMessageReceived.
        /// </summary>
        public static event Action<string, string> Logged;
        public static void LogException(Exception e)
        {
            Logged?.Invoke("Error", e.ToString());
            Console.WriteLine("[Error:Unity] " + e);
        }
    }
}
