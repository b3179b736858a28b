// Stand-in for Unity's engine core (UnityEngine): Object, GameObject, Component, Behaviour and
// MonoBehaviour, with the null and bool behaviour of a destroyed Object. Plain: no native engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Every Object registers itself with Player when it is constructed, and a destroyed one
    /// compares equal to null and converts to false. Lookups go through Player's list of scene
    /// objects. Adding a component or changing whether an object is active calls back into Player,
    /// which sends Awake, OnEnable or OnDisable.
    /// </summary>
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal bool _destroyed;

        public Object() { Player.Track(this); }

        public virtual string name { get; set; }

        internal Object CloneShallow() => (Object)MemberwiseClone();

        public static bool operator ==(Object a, Object b)
            => ReferenceEquals(a, b) || ((a is null || a._destroyed) && (b is null || b._destroyed));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the bare name, whereas Unity also adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) => Player.Destroy(obj);

        public static T Instantiate<T>(T original) where T : Object
            => Player.Instantiate(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Player.Instantiate(original, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object
            => (T)FindFirstObjectByType(typeof(T));

        public static Object FindFirstObjectByType(Type type)
            => Player.SceneObjects(type).FirstOrDefault();

        /// <summary>
        /// The sort mode is ignored, so results keep creation order even when sorting by instance
        /// ID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Player.SceneObjects(typeof(T)).Cast<T>().ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Player.SceneObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _prefabRoot;
        internal bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            foreach (Type type in components)
                AddComponent(type);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !_destroyed && !transform.root.gameObject._prefabRoot;

        public void SetActive(bool value)
        {
            _activeSelf = value;
            foreach (Transform t in transform.GetComponentsInChildren<Transform>(true))
                Player.Refresh(t.gameObject);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            _components.Add(component);
            Player.Refresh(this);
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject Find(string name)
            => Player.SceneObjects(typeof(GameObject)).Cast<GameObject>().FirstOrDefault(go => go.name == name);

        /// <summary>
        /// Only a MeshRenderer is added, whereas Unity's primitives also get a MeshFilter and a
        /// collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
            => new GameObject(type.ToString(), typeof(MeshRenderer));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
                return;
            result.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t)
                Collect(child, includeInactive, result);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool _awoken, _started, _onEnableCalled;

        public bool enabled
        {
            get => _enabled;
            set { _enabled = value; Player.Refresh(gameObject); }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Player.AllObjects().OfType<T>().ToArray();
    }
}
