// Stand-in for the Unity engine: GameObject with its component list, active flags, tag and
// layer. AddComponent wakes the component at once (Awake, then OnEnable) when the object is
// active, after adding whatever its [RequireComponent] attributes name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cube = 3, Quad = 5 }

    public sealed class GameObject : Object
    {
        /// The object a component under construction belongs to (read by Component's constructor).
        [ThreadStatic] internal static GameObject s_owner;

        private readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        internal bool _suspended;

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type type in components) AddComponent(type);
        }

        /// A suspended object wakes none of its components until FinishSuspended (used by Instantiate).
        internal GameObject(string name, bool suspended)
        {
            this.name = name;
            _suspended = suspended;
            _transform = (Transform)CreateComponent(typeof(Transform));
            PlayerLoop.Register(this);
        }

        internal List<Component> ComponentList => _components;

        public Transform transform => _transform;
        /// <summary>
        /// Any number is stored here, while Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project's Tags settings.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t is not null; t = t.ParentRaw)
                {
                    if (!t.gameObject._activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now && !_suspended) PlayerLoop.PropagateActive(this, now);
        }

        internal void SetActiveWithoutNotify(bool value) { _activeSelf = value; }

        internal void FinishSuspended()
        {
            ClearSuspended(this);
            if (activeInHierarchy) PlayerLoop.PropagateActive(this, true);
        }

        private static void ClearSuspended(GameObject go)
        {
            go._suspended = false;
            foreach (Transform child in go._transform.Children) ClearSuspended(child.gameObject);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            if (componentType == typeof(RectTransform)) return SwapToRectTransform();
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                Type needed = require.m_Type0;
                if (!needed.IsAbstract && GetComponent(needed) == null) AddComponent(needed);
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            Component c = CreateComponent(componentType);
            if (!_suspended && activeInHierarchy) PlayerLoop.Activate(c);
            return c;
        }

        internal Component AddComponentSuspended(Type componentType) =>
            componentType == typeof(RectTransform) ? SwapToRectTransform() : CreateComponent(componentType);

        private Component CreateComponent(Type componentType)
        {
            GameObject previous = s_owner;
            s_owner = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            finally
            {
                s_owner = previous;
            }
            c._gameObject = this;
            _components.Add(c);
            PlayerLoop.Register(c);
            return c;
        }

        private RectTransform SwapToRectTransform()
        {
            if (_transform is RectTransform existing) return existing;
            Transform old = _transform;
            var rect = (RectTransform)CreateComponent(typeof(RectTransform));
            _components.Remove(rect);
            _components[_components.IndexOf(old)] = rect;
            old.MoveHierarchyTo(rect);
            old._destroyed = true;
            _transform = rect;
            return rect;
        }

        internal void RemoveComponent(Component c) { _components.Remove(c); }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in _transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components)
            {
                if (c is T found) result.Add(found);
            }
            foreach (Transform child in go._transform.Children) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t is not null; t = t.ParentRaw)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// An active object by name (the client passes no paths).
        public static GameObject Find(string name)
        {
            foreach (GameObject go in PlayerLoop.GameObjects)
            {
                if (!go._destroyed && go.activeInHierarchy && go.name == name) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            // Unity gives each primitive its matching SphereCollider, CapsuleCollider, BoxCollider
            // or MeshCollider and a built-in mesh, whereas here every primitive gets a plain
            // Collider and no mesh is assigned.
            go.AddComponent<Collider>();
            return go;
        }
    }

    public struct LayerMask
    {
        private static readonly List<string> s_names = new List<string>
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
        };

        /// Unity's built-in layers, plus any the host adds (a project's Tags and Layers settings).
        internal static int Define(string layerName)
        {
            int existing = NameToLayer(layerName);
            if (existing >= 0) return existing;
            while (s_names.Count < 8) s_names.Add("");
            if (s_names.Count >= 32) return -1;
            s_names.Add(layerName);
            return s_names.Count - 1;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return s_names.IndexOf(layerName);
        }
    }
}
