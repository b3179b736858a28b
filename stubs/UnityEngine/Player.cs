// Stand-in for the Unity player loop: loads a scene built in code, runs frames and quits, calling
// the scripts' messages by name as Unity does. Plain: nothing is rendered, no native engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a list of every constructed Object and drives scripts from it. LoadScene clears the
    /// list and builds the new scene with callbacks held back, then sends them all in one pass.
    /// Frame, Quit and Instantiate send further messages, which are found by name through
    /// reflection and cached per type. Destroy only queues an object; the queue is flushed at the
    /// end of Frame or Quit, when each queued object is marked destroyed and dropped from the list.
    /// </summary>
    public static class Player
    {
        static readonly List<Object> s_Objects = new List<Object>();
        static readonly List<Object> s_ToDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        static bool s_Loading;

        internal static void Track(Object obj) => s_Objects.Add(obj);

        internal static IEnumerable<Object> AllObjects() => s_Objects.Where(o => !o._destroyed).ToArray();

        /// <summary>Objects of the scene whose GameObject is active (or any, with includeInactive), as Find and FindObjectsByType see them.</summary>
        internal static IEnumerable<Object> SceneObjects(Type type, bool includeInactive = false) => AllObjects().Where(o => type.IsInstanceOfType(o)
            && (o is GameObject go ? go : (o as Component)?.gameObject) is GameObject owner && owner.InScene && (includeInactive || owner.activeInHierarchy));

        static Behaviour[] SceneBehaviours() => SceneObjects(typeof(Behaviour)).Cast<Behaviour>().ToArray();

        /// <summary>A prefab: an object outside the scene, which Instantiate clones.</summary>
        public static GameObject Prefab(string name) => new GameObject(name) { _prefabRoot = true };

        /// <summary>
        /// Unloads the current scene, runs build, then gives the new objects Awake and OnEnable (OnValidate
        /// first in the editor) and runs every [RuntimeInitializeOnLoadMethod] method.
        /// </summary>
        public static void LoadScene(Action build)
        {
            foreach (Object obj in AllObjects())
                DestroyNow(obj);
            s_Objects.Clear();
            s_ToDestroy.Clear();
            InputSystem.InputSystem.Reset();

            s_Loading = true;
            try { build(); }
            finally { s_Loading = false; }

            if (Application.isEditor)
                foreach (Behaviour b in SceneBehaviours())
                    Send(b, "OnValidate");
            foreach (GameObject go in AllObjects().OfType<GameObject>())
                Refresh(go);

            // These methods run on every LoadScene, while Unity runs them once per application
            // start.
            Assembly stubs = typeof(Player).Assembly;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()
                         .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == stubs.GetName().Name)))
                foreach (Type type in assembly.GetTypes())
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)))
                            Invoke(() => method.Invoke(null, null));
        }

        /// <summary>One frame: Start, Input System update, Update, camera render callbacks, then the Destroy calls.</summary>
        public static void Frame()
        {
            foreach (Behaviour b in SceneBehaviours())
                StartOnce(b);
            InputSystem.InputSystem.Update();
            foreach (Behaviour b in SceneBehaviours())
            {
                if (!b.isActiveAndEnabled)
                    continue;
                StartOnce(b);
                Send(b, "Update");
            }
            foreach (Camera cam in SceneObjects(typeof(Camera)).Cast<Camera>().Where(c => c.isActiveAndEnabled).ToArray())
            {
                Invoke(() => Camera.onPreRender?.Invoke(cam));
                Invoke(() => Camera.onPostRender?.Invoke(cam));
            }
            FlushDestroy();
        }

        public static void Quit()
        {
            foreach (Behaviour b in SceneBehaviours())
                Send(b, "OnApplicationQuit");
            FlushDestroy();
        }

        static void StartOnce(Behaviour b)
        {
            if (b._started || !b.isActiveAndEnabled)
                return;
            b._started = true;
            // A Start written as a coroutine is only called here, not run, because its returned
            // enumerator is dropped.
            Send(b, "Start");
        }

        /// <summary>Gives Awake to a newly active scene object's behaviours, and OnEnable or OnDisable where that changed.</summary>
        internal static void Refresh(GameObject go)
        {
            if (s_Loading)
                return;
            foreach (Behaviour b in go.GetComponents<Behaviour>())
            {
                if (!b._awoken && go.InScene && go.activeInHierarchy)
                {
                    b._awoken = true;
                    Send(b, "Awake");
                }
                bool on = go.InScene && b.isActiveAndEnabled;
                if (on != b._onEnableCalled)
                {
                    b._onEnableCalled = on;
                    Send(b, on ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal static void Destroy(Object obj)
        {
            if (obj)
                s_ToDestroy.Add(obj);
        }

        static void FlushDestroy()
        {
            Object[] pending = s_ToDestroy.ToArray();
            s_ToDestroy.Clear();
            foreach (Object obj in pending)
                DestroyNow(obj);
            s_Objects.RemoveAll(o => o._destroyed);
        }

        static void DestroyNow(Object obj)
        {
            if (obj._destroyed)
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform)
                    DestroyNow(child.gameObject);
                foreach (Component c in go._components.ToArray())
                    DestroyNow(c);
                go.transform.SetParentLocal(null);
            }
            else if (obj is Component c)
            {
                // Only OnDisable is sent; OnDestroy, which Unity sends to destroyed scripts, is
                // never sent here.
                if (c is Behaviour b && b._onEnableCalled)
                {
                    b._onEnableCalled = false;
                    Send(b, "OnDisable");
                }
                c.gameObject._components.Remove(c);
            }
            obj._destroyed = true;
        }

        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(source, null, map);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;

            // Fields that point inside the original point inside the copy, as Unity's serialization does.
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                            f.SetValue(c, mapped);

            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                Refresh(t.gameObject);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { _activeSelf = source._activeSelf };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.SetParentLocal(parent);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.GetComponents<Component>().Where(c => !(c is Transform)))
            {
                // Every field is copied, private and unserialized ones included, while Unity
                // copies only serialized fields.
                var clone = (Component)c.CloneShallow();
                clone.gameObject = go;
                if (clone is Behaviour b)
                    b._awoken = b._started = b._onEnableCalled = false;
                Track(clone);
                go._components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        static void Send(Behaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!s_Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                s_Messages[key] = method;
            }
            if (method != null)
                Invoke(() => method.Invoke(b, null));
        }

        /// <summary>An exception in a script is logged and the player goes on, as in Unity.</summary>
        static void Invoke(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }
    }
}
