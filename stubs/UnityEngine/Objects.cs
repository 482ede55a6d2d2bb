// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// lifetime, the registry of live objects, cloning, components and activation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int _nextId;
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Alive = new List<Object>();

        private readonly int _id;
        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            _id = ++_nextId;
            Alive.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Destruction here happens at once, including OnDestroy; Unity's Object.Destroy waits
        /// until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        /// <summary>
        /// Any child object is detached from its parent and kept; Unity applies DontDestroyOnLoad
        /// only to root objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.SetParent(null, true);
            go.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        internal void MarkDestroyed()
        {
            Destroyed = true;
            Alive.Remove(this);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var clone = original.CloneTree(null, map, SceneManager.GetActiveScene());
            clone.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c) c.RemapReferences(map);
            clone.transform.SetPositionAndRotation(position, rotation);
            clone.RunPendingAwake();
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        /// <summary>Objects of the type in loaded scenes; components and GameObjects of inactive
        /// objects only with includeInactive.</summary>
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var o in Alive.ToArray())
            {
                if (!type.IsInstanceOfType(o)) continue;
                var go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && !includeInactive && !go.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        internal Scene Scene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Scene = SceneManager.GetActiveScene();
            AddComponentInternal(typeof(Transform));
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene => Scene;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only a pending Awake runs; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, which this stub never sends.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) RunPendingAwake();
        }

        /// <summary>
        /// Only a Cube gets a collider here, and only a bare Renderer; Unity gives each primitive a
        /// MeshFilter, a MeshRenderer and a collider that matches its shape.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            go.AddComponent<Renderer>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = AddComponentInternal(componentType);
            if (activeInHierarchy) c.RunAwake();
            return c;
        }

        private Component AddComponentInternal(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Owner = this;
            _components.Add(c);
            return c;
        }

        internal IEnumerable<Component> Components => _components;
        internal void RemoveComponent(Component c) => _components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public Component GetComponent(string type) => _components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is T found) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            CollectInChildren(type, includeInactive, found);
            return found.ToArray();
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(_components.Where(type.IsInstanceOfType));
            foreach (var child in transform.Children.ToArray()) child.gameObject.CollectInChildren(type, includeInactive, found);
        }

        internal void RunPendingAwake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in _components.ToArray()) c.RunAwake();
            foreach (var child in transform.Children.ToArray()) child.gameObject.RunPendingAwake();
        }

        internal void MoveToScene(Scene target)
        {
            Scene = target;
            foreach (var child in transform.Children) child.gameObject.MoveToScene(target);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, true);
            foreach (var c in _components.Skip(1).Reverse().ToArray()) c.DestroyComponent();
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map, Scene target)
        {
            var copy = new GameObject(name) { layer = layer, hideFlags = hideFlags, _activeSelf = _activeSelf, Scene = target };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.CopyLocalFrom(transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var c in _components.Skip(1))
            {
                var cc = copy.AddComponentInternal(c.GetType());
                c.CopyFieldsTo(cc);
                map[c] = cc;
            }
            foreach (var child in transform.Children.ToArray()) child.gameObject.CloneTree(copy.transform, map, target);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        private bool _awoken;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner != null ? Owner.name : base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);

        internal void RunAwake()
        {
            if (_awoken) return;
            _awoken = true;
            Message(this, "Awake");
        }

        internal void DestroyComponent()
        {
            if (Destroyed) return;
            if (_awoken) Message(this, "OnDestroy");
            Owner?.RemoveComponent(this);
            MarkDestroyed();
        }

        /// <summary>Every instance field declared below Component: what Instantiate copies.</summary>
        private IEnumerable<FieldInfo> OwnFields()
        {
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        internal void CopyFieldsTo(Component target)
        {
            foreach (var f in OwnFields()) f.SetValue(target, f.GetValue(this));
        }

        /// <summary>References to objects inside the cloned hierarchy point at their copies.</summary>
        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (var f in OwnFields())
                if (f.GetValue(this) is Object o && map.TryGetValue(o, out var copy)) f.SetValue(this, copy);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message (Awake, Start, Update, OnDestroy) if the type declares it.</summary>
        internal static void Message(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
            {
                for (var t = target.GetType(); m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :Unity] " + message + " on " + target.GetType().Name + " threw: " + e.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls nothing; in Unity, toggling enabled sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal float ResumeAt;
        internal int ResumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        /// <summary>
        /// No check for an inactive object; Unity logs an error and does not start the coroutine
        /// then.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            PlayerLoop.Advance(co);
            return co;
        }
    }
}
