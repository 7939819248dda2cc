// Stand-in for UnityEngine.Object: Unity's null semantics, deferred Destroy, Find and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only None and DontSave exist here, with no Flags attribute. Unity's HideFlags is a flags
    /// enum with more members, such as HideInHierarchy, HideInInspector, NotEditable and
    /// HideAndDontSave.
    /// </summary>
    public enum HideFlags { None = 0, DontSave = 52 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        internal bool destroyQueued;

        string nameValue = "";
        public string name
        {
            get => this is Component c && c.gameObjectValue != null ? c.gameObjectValue.name : nameValue;
            set { if (this is Component c && c.gameObjectValue != null) c.gameObjectValue.name = value; else nameValue = value; }
        }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        internal int Id => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) && !Alive(b)) return ReferenceEquals(a, null) || ReferenceEquals(b, null) || ReferenceEquals(a, b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored. The object is queued once and destroyed when the loop next
        /// flushes its destroy queue at the end of a frame, whereas Unity waits t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj || obj.destroyQueued) return;
            obj.destroyQueued = true;
            StandIn.Loop.QueueDestroy(obj);
        }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>
        /// For a child object this marks its root here. Unity applies DontDestroyOnLoad only to
        /// root objects, or to components on them, and logs a warning otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        internal static IEnumerable<T> Live<T>(bool includeInactive) where T : Object
        {
            // Only components and GameObjects are found here, and every other Object type gives an
            // empty result. Unity's find methods also return other loaded objects such as
            // ScriptableObject instances.
            if (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsInterface)
                return GameObject.All.Where(g => g && (includeInactive || g.activeInHierarchy))
                    .SelectMany(g => g.components).Where(c => c && !c.destroyQueued).OfType<T>();
            if (typeof(T) == typeof(GameObject))
                return GameObject.All.Where(g => g && (includeInactive || g.activeInHierarchy)).Cast<T>();
            return Enumerable.Empty<T>();
        }
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored here and in the overload at the end. Results come in creation
        /// order of the GameObjects, with each object's components in their order on it. Unity
        /// sorts by instance ID when asked for FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.CloneAsset();
            var map = new Dictionary<object, object>();
            GameObject copy = GameObject.CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component c && !(c is Transform)) CopySerialized(c, (Component)pair.Value, map);
            if (parent) copy.transform.SetParentRaw(parent, worldPositionStays);
            copy.ActivateIfNeeded();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        /// <summary>Copy of a non-scene object (an asset); the subclasses that need more override it.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            CopySerialized(this, copy, new Dictionary<object, object>());
            copy.name = name + "(Clone)";
            return copy;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)))
                        yield return f;
        }

        internal static void CopySerialized(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                // A null field of a [Serializable] class type stays null in the copy. Unity's
                // serializer does not keep null for such fields and gives a new instance instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
                case Array a:
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || !type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object clone = Activator.CreateInstance(type, true);
            CopySerialized(value, clone, map);
            return clone;
        }
    }
}
