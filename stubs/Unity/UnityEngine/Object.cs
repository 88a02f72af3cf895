// Stand-in for the Unity engine: UnityEngine.Object (instance ids, names, Destroy at the end of
// the frame, destroyed objects comparing equal to null, Instantiate, the Find*ByType searches)
// and ScriptableObject.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's single flags, such as HideInHierarchy or NotEditable, are not defined here; only
    /// these combinations are.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_nextId;

        private int _instanceId;
        private string _name = string.Empty;
        internal bool _destroyed;

        public Object() { _instanceId = ++s_nextId; }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => _instanceId;

        private static bool IsNull(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// Takes effect at the end of the frame (or after t seconds), as in Unity.
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            Object clone = Clone(original, parent, false, position, rotation);
            return (T)clone;
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays,
                                    Vector3? position = null, Quaternion? rotation = null)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject is null)
            {
                // Unity copies only the serialized fields of a ScriptableObject. This shallow
                // MemberwiseClone copies every field, including private and unserialized ones, and
                // shares any objects those fields refer to.
                Object copy = (Object)original.MemberwiseClone();
                copy._instanceId = ++s_nextId;
                copy._name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObjectCloner.Clone(sourceObject, map);
            clone.name = sourceObject.name + "(Clone)";
            Transform t = clone.transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else
            {
                t.SetParent(parent, worldPositionStays);
            }
            clone.FinishSuspended();
            return map[original];
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T found in PlayerLoop.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include)) return found;
            return null;
        }

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            new List<T>(PlayerLoop.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include)).ToArray();
    }

    /// Clones a GameObject hierarchy: objects and components first, then their fields (with
    /// references into the copied hierarchy pointed at the copies), suspended until Instantiate wakes it.
    internal static class GameObjectCloner
    {
        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Copy(source, null, map, pairs);
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            return root;
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map,
                                       List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, suspended: true);
            copy.SetActiveWithoutNotify(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            Transform st = source.transform;
            Transform ct = copy.transform;
            if (st is RectTransform) ct = copy.AddComponent<RectTransform>();
            map[st] = ct;
            ct.SetParent(parent, false);
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr)
            {
                cr.pivot = sr.pivot;
                cr.sizeDelta = sr.sizeDelta;
            }
            foreach (Component c in source.ComponentList)
            {
                if (c is Transform) continue;
                Component cc = copy.AddComponentSuspended(c.GetType());
                map[c] = cc;
                pairs.Add((c, cc));
            }
            for (int i = 0; i < st.childCount; i++) Copy(st.GetChild(i).gameObject, ct, map, pairs);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool script = from is MonoBehaviour;
            if (from is Behaviour b) ((Behaviour)to).SetEnabledWithoutNotify(b.enabled);
            for (Type t = from.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (script && !JsonUtility.IsSerialized(f)) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    // Unity deep-copies serialized lists, arrays and nested serializable classes,
                    // and points the Object references inside them at the copies. Here such values
                    // are shared by reference between the original and the copy. Only a field that
                    // holds an Object directly is pointed at its copy.
                    f.SetValue(to, value);
                }
            }
        }

        private static bool IsEngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(RectTransform);
    }

    public class ScriptableObject : Object
    {
    }
}
