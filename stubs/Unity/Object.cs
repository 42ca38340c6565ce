// Stand-in for the Unity engine (UnityEngine): objects, the hierarchy and components, written from the launcher's calls.
// Nothing is drawn; PlayerLoop.cs runs the lifecycle and the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        internal bool destroyed;
        string _name = "";

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        // Unity's null rule: a destroyed object equals null
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) { if (obj) PlayerLoop.DestroyLater(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        /// <summary>
        /// An empty body: Unity keeps the target alive when a new scene loads, while here the call
        /// has no effect.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            GameObject copy = GameObject.Clone(source, parent);
            if (original is Component comp) return copy.components[source.components.IndexOf(comp)] as T;
            return copy as T;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.AllInHierarchyOrder())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T t) found.Add(t);
                found.AddRange(go.components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;

        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // Every object gets a RectTransform here, while Unity gives a new GameObject a plain
            // Transform.
            transform = new RectTransform();
            transform.gameObject = this;
            components.Add(transform);
            roots.Add(this);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (!wasActive && activeInHierarchy) BecameActive();
            else if (wasActive && !activeInHierarchy) BecameInactive();
        }

        // Awake and OnEnable, parents first, for what is now active
        internal void BecameActive()
        {
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList())
                if (activeInHierarchy) mb.Activate();
            foreach (Transform child in transform.children.ToList())
                if (child.gameObject.activeInHierarchy) child.gameObject.BecameActive();
        }

        internal void BecameInactive()
        {
            foreach (Transform child in transform.children.ToList())
                if (child.gameObject.activeSelf) child.gameObject.BecameInactive();
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList())
                mb.Deactivate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            if (c is MonoBehaviour) Serializer.FillDefaults(c);
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.Register(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // The search starts at this object whatever its state; includeInactive decides for the descendants
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children)
                if (includeInactive || child.gameObject.activeSelf) Collect(child.gameObject, found, includeInactive);
        }

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        // Calls the method on every MonoBehaviour of this object, with the argument when it takes one; inactive objects get nothing
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            if (!activeInHierarchy) return;
            bool received = false;
            foreach (MonoBehaviour mb in components.OfType<MonoBehaviour>().ToList())
            {
                MethodInfo m = PlayerLoop.FindMethod(mb.GetType(), methodName);
                if (m == null) continue;
                received = true;
                ParameterInfo[] ps = m.GetParameters();
                // A string argument is converted with Convert.ChangeType when the parameter is not
                // a string; Unity passes the value as it is.
                object[] args = ps.Length == 0 ? null : new object[] { value is string s && ps[0].ParameterType != typeof(string) ? Convert.ChangeType(s, ps[0].ParameterType) : value };
                PlayerLoop.Invoke(mb, m, args);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) BecameInactive();
            // The last children first: what was built on the others goes before them
            foreach (Transform child in transform.children.AsEnumerable().Reverse().ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            transform.SetParent(null);
            roots.Remove(this);
            destroyed = true;
        }

        internal static IEnumerable<GameObject> AllInHierarchyOrder()
        {
            foreach (GameObject root in roots.ToList())
                foreach (GameObject go in Subtree(root))
                    yield return go;
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform.children.ToList())
                foreach (GameObject d in Subtree(child.gameObject))
                    yield return d;
        }

        // Instantiate: a deep copy of the object and its children; references inside the copied tree point at the copies
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (GameObject go in Subtree(copy))
                foreach (Component c in go.components)
                    if (!(c is Transform)) Serializer.Remap(c, map);
            copy.transform.SetParent(parent);
            if (copy.activeInHierarchy) copy.BecameActive();
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            roots.Remove(copy);
            copy._activeSelf = source._activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            ((RectTransform)copy.transform).CopyFrom((RectTransform)source.transform);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component cc = c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
                if (cc is MonoBehaviour mb) PlayerLoop.Register(mb);
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform._parent = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName, SendMessageOptions options) => gameObject.SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessage(methodName, value, options);

        /// <summary>
        /// MemberwiseClone copies every field, private and non-serialized ones included, while
        /// Unity's Instantiate copies only serialized fields.
        /// </summary>
        internal Component Copy() => (Component)MemberwiseClone();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb)
            {
                mb.Deactivate();
                if (mb.awoken) PlayerLoop.Call(mb, "OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy)
                {
                    if (value) mb.Activate();
                    else mb.Deactivate();
                }
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return _parent; } set { SetParent(value); } }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>
        /// worldPositionStays is ignored and anchoredPosition is left as it was; Unity, given true,
        /// changes the local values so the world pose stays the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (_parent == newParent) return;
            bool wasActive = gameObject.activeInHierarchy;
            if (_parent != null) _parent.children.Remove(this);
            else GameObject.roots.Remove(gameObject);
            _parent = newParent;
            if (newParent != null) newParent.children.Add(this);
            else if (!gameObject.destroyed) GameObject.roots.Add(gameObject);
            if (!wasActive && gameObject.activeInHierarchy) gameObject.BecameActive();
            else if (wasActive && !gameObject.activeInHierarchy) gameObject.BecameInactive();
        }

        // A name, or a path of names separated by '/'
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        List<Transform> siblings => _parent != null ? _parent.children : GameObject.roots.Select(g => g.transform).ToList();
        public int GetSiblingIndex() => siblings.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here, while Unity reorders root objects in the scene
            // as well.
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Mathf.Clamp(index, 0, _parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        internal void CopyFrom(RectTransform other)
        {
            sizeDelta = other.sizeDelta;
            anchoredPosition = other.anchoredPosition;
            pivot = other.pivot;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enabledState;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this);

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                PlayerLoop.Call(this, "Awake");
            }
            if (enabled && !enabledState && !destroyed && gameObject.activeInHierarchy)
            {
                enabledState = true;
                PlayerLoop.Call(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            // Coroutines stop on every deactivation here, including enabled = false; Unity keeps a
            // disabled behaviour's coroutines running and stops them only when its GameObject is
            // deactivated or it is destroyed.
            PlayerLoop.StopCoroutines(this);
            if (!enabledState) return;
            enabledState = false;
            PlayerLoop.Call(this, "OnDisable");
        }
    }

    // What Unity's serializer gives the public fields of a scene's object, and how Instantiate copies them
    static class Serializer
    {
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        internal static void FillDefaults(Component c)
        {
            foreach (FieldInfo f in Fields(c.GetType()))
            {
                // Only public fields are filled; fields Unity also serializes, such as private
                // ones marked SerializeField, stay null here.
                if (!f.IsPublic || f.IsInitOnly || f.GetValue(c) != null) continue;
                Type t = f.FieldType;
                if (t == typeof(string)) f.SetValue(c, "");
                else if (t.IsArray) f.SetValue(c, Array.CreateInstance(t.GetElementType(), 0));
                else if (typeof(UnityEventBase).IsAssignableFrom(t) && !t.IsAbstract) f.SetValue(c, Activator.CreateInstance(t));
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(t));
            }
        }

        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(c.GetType()))
            {
                object v = f.GetValue(c);
                if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                else if (v is UnityEventBase e) f.SetValue(c, e.Clone());
                else if (v is IList list && f.FieldType.IsGenericType && !f.IsInitOnly)
                {
                    IList copy = (IList)Activator.CreateInstance(f.FieldType);
                    foreach (object item in list) copy.Add(item is Object io && map.TryGetValue(io, out Object m) ? m : item);
                    f.SetValue(c, copy);
                }
            }
        }
    }
}
