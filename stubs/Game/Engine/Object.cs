// Stand-in for the Unity engine (UnityEngine): only what RainCycler and the game stand-in call.
// Objects, GameObjects, components and behaviours with Unity's rules for null, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            Engine.Register(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        // A destroyed object still exists as a reference but counts as null, as in Unity.
        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a);
            bool bn = IsNull(b);
            if (an || bn)
            {
                return an && bn;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity destroys at the end of the frame; until then the object still works.
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.QueueDestroy(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            return (T)Cloner.Clone(original, parent);
        }

        // Components on GameObjects active in the hierarchy, in creation order.
        public static Object[] FindObjectsOfType(System.Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (type == typeof(GameObject))
                {
                    found.Add(go);
                    continue;
                }
                foreach (Component c in go.components)
                {
                    if (type.IsInstanceOfType(c) && !c.destroyed)
                    {
                        found.Add(c);
                    }
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private Transform trans;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, new System.Type[0])
        {
        }

        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            SetTransform(rect ? new RectTransform() : new Transform());
            Engine.roots.Add(trans);
            foreach (System.Type t in components)
            {
                if (t != typeof(Transform) && t != typeof(RectTransform))
                {
                    AddComponent(t);
                }
            }
        }

        /// <summary>
        /// Any int is stored, unlike Unity, which refuses a layer outside 0..31 and logs an error.
        /// </summary>
        public int layer { get; set; }

        public Transform transform => trans;

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = trans; t != null; t = t.parentT)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // Raw flag for the cloner: no lifecycle calls while a copy is being built.
        internal void SetActiveRaw(bool value)
        {
            active = value;
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool before = activeInHierarchy;
            active = value;
            Engine.HierarchyActiveChanged(this, before);
        }

        internal void SetTransform(Transform t)
        {
            t.go = this;
            if (components.Count == 0)
            {
                components.Add(t);
            }
            else
            {
                components[0] = t;
            }
            trans = t;
        }

        // Adds without Awake; the caller decides when the lifecycle starts.
        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.behaviours.Add(mb);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(System.Type type)
        {
            if (destroyed)
            {
                throw new InvalidOperationException("AddComponent on a destroyed GameObject " + name);
            }
            if (type == typeof(Transform))
            {
                return trans;
            }
            if (type == typeof(RectTransform))
            {
                if (!(trans is RectTransform))
                {
                    RectTransform rt = new RectTransform();
                    rt.TakeOver(trans);
                    SetTransform(rt);
                }
                return trans;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                Engine.Awake(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public Component GetComponent(System.Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        // By the type's simple name, as Unity matches GetComponent("Name").
        public Component GetComponent(string type)
        {
            foreach (Component c in components)
            {
                if (c.GetType().Name == type)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        // Depth first in sibling order, this object first; inactive branches skipped unless asked.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            Collect(trans, includeInactive, result);
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            foreach (Component c in t.gameObject.components)
            {
                if (c is T x)
                {
                    result.Add(x);
                }
            }
            foreach (Transform child in t.children.ToArray())
            {
                if (includeInactive || child.gameObject.activeSelf)
                {
                    Collect(child, includeInactive, result);
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = trans; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go == null ? null : go.transform;

        // A component's name is its GameObject's, as in Unity.
        public override string name
        {
            get { return go == null ? base.name : go.name; }
            set
            {
                if (go != null)
                {
                    go.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => go.GetComponent<T>();

        public Component GetComponent(System.Type type) => go.GetComponent(type);

        public Component GetComponent(string type) => go.GetComponent(type);

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            go.GetComponentsInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is only a flag: setting it calls no OnEnable or OnDisable, unlike Unity, which
        /// calls them when a behaviour on an active object is switched.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (go == null || !go.activeInHierarchy)
            {
                // Unity refuses and logs; the routine never runs.
                StandIn.Print("[Error  : Unity] Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Engine.coroutines)
            {
                if (c.owner == this)
                {
                    c.done = true;
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Only the constructor runs, unlike Unity, which also calls the new object's Awake and
            // OnEnable.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones too (Unity also lists assets).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                if (go is T g)
                {
                    list.Add(g);
                }
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed)
                    {
                        list.Add(t);
                    }
                }
            }
            foreach (Object o in Engine.assets)
            {
                if (o is T t && !o.destroyed)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }
    }

    // Deep copy for Instantiate: the hierarchy, every component's fields, references inside re-pointed.
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject source = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (source == null)
            {
                // An asset: a shallow copy shares sprites, textures and other assets, as Unity does.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map, typeof(Object));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject root = Shell(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Transform t)
                {
                    ((Transform)pair.Value).CopyGeometry(t);
                }
                else if (pair.Key is Component)
                {
                    CopyFields(pair.Key, pair.Value, map, null);
                    if (pair.Key is Behaviour b)
                    {
                        ((Behaviour)pair.Value).enabled = b.enabled;
                    }
                }
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            if (root.activeInHierarchy)
            {
                Engine.AwakeTree(root.transform);
            }
            return map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : new System.Type[0]);
            copy.layer = source.layer;
            copy.SetActiveRaw(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(n);
                map[c] = n;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject cc = Shell(child.gameObject, map);
                Engine.roots.Remove(cc.transform);
                cc.transform.parentT = copy.transform;
                copy.transform.children.Add(cc.transform);
            }
            return copy;
        }

        // Engine base classes hold the hierarchy links and lifecycle state: never copied.
        private static bool IsEngineBase(System.Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
                || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(RectTransform);
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map, System.Type stop)
        {
            for (System.Type t = from.GetType(); t != null && t != stop && !IsEngineBase(t); t = t.BaseType)
            {
                // Every instance field is copied, including private fields without SerializeField
                // and fields marked NonSerialized. Unity copies only serialised fields and leaves
                // the rest at the values that the fresh object's field initialisers and
                // constructor give.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies no event subscriptions and no dictionaries or sets: the copy
                    // keeps the fresh ones its constructor made, so it shares no state.
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType) || IsUnserialisedCollection(f.FieldType))
                    {
                        continue;
                    }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static bool IsUnserialisedCollection(System.Type type)
        {
            return type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) && type.GetGenericTypeDefinition() != typeof(List<>);
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object copy) ? copy : o;
            }
            if (value is System.Array array)
            {
                System.Array copy = (System.Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(Remap(array.GetValue(i), map), i);
                    }
                }
                return copy;
            }
            System.Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    list.Add(Remap(item, map));
                }
                return list;
            }
            // Any other reference, such as an instance of a plain serialisable class, is shared
            // between the original and the copy. Unity instead builds a new instance for each
            // serialised field of such a class.
            return value;
        }
    }
}
