// Stand-in for UnityEngine.GameObject: activation, layers, tags and components.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        internal int sceneHandle;
        bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = SceneManager.ActiveHandle;
            All.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is stored here. Unity only accepts layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, and CompareTag just compares strings. Unity throws when a
        /// tag is set that is not defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public Scene scene => keepOnLoad ? SceneManager.DontDestroyScene : SceneManager.SceneFor(sceneHandle);
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) HierarchyActiveChanged(!was);
        }

        internal void HierarchyActiveChanged(bool nowActive)
        {
            if (nowActive) { ActivateIfNeeded(); return; }
            foreach (Component c in components.ToArray()) if (c is Behaviour b) b.Deactivated();
            foreach (Transform child in transform.Children) if (child.gameObject.activeSelf) child.gameObject.HierarchyActiveChanged(false);
        }

        /// <summary>Awake and OnEnable for components of an active hierarchy that have not had them.</summary>
        internal void ActivateIfNeeded()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) if (c is Behaviour b && c) b.Activated();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.ActivateIfNeeded();
        }

        void Attach(Component c)
        {
            c.gameObjectValue = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type.IsAbstract) throw new ArgumentException("Cannot add an abstract component " + type.Name);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && components.Any(c => c.GetType() == type))
            {
                Debug.LogError("Can't add component '" + type.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour b && activeInHierarchy) b.Activated();
            return component;
        }

        internal void Remove(Component c) => components.Remove(c);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray().Reverse())
            {
                if (c is Behaviour b) b.Destroyed(wasActive);
                c.destroyed = true;
            }
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            destroyed = true;
            All.Remove(this);
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.activeSelfValue = false;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.layer = source.layer;
            copy.tag = source.tag;
            source.transform.CopyTo(copy.transform);
            foreach (Component c in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(clone);
                map[c] = clone;
                if (c is Behaviour b) ((Behaviour)clone).enabledValue = b.enabledValue;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(copy.transform);
            }
            copy.activeSelfValue = source.activeSelfValue;
            return copy;
        }
    }
}
