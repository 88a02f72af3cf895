// Stand-in for the Unity engine: the transform hierarchy with local and world position,
// rotation and scale, computed for real.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component
    {
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        protected Transform() { }

        internal Transform ParentRaw => _parent;
        internal List<Transform> Children => _children;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t._parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        /// A direct child by name (the client passes no paths).
        public Transform Find(string n) => _children.Find(child => child.name == n);

        /// <summary>
        /// Unity also has SetParent(parent) and a settable parent property; this stub offers only
        /// this two-argument form.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == null) parent = null;
            if (ReferenceEquals(parent, _parent)) return;
            if (parent is not null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform the child of itself or of one of its children.");
                return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;

            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent is null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive && !gameObject._suspended) PlayerLoop.PropagateActive(gameObject, nowActive);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

        /// Hands parent, children and local values to the transform that replaces this one.
        internal void MoveHierarchyTo(Transform other)
        {
            other._localPosition = _localPosition;
            other._localRotation = _localRotation;
            other._localScale = _localScale;
            other._parent = _parent;
            if (_parent is not null) _parent._children[_parent._children.IndexOf(this)] = other;
            other._children = _children;
            foreach (Transform child in _children) child._parent = other;
            _parent = null;
            _children = new List<Transform>();
        }

        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 inverse = Matrix4x4.Scale(Divide(Vector3.one, _localScale))
                    * Matrix4x4.Rotate(Quaternion.Inverse(_localRotation))
                    * Matrix4x4.Translate(-_localPosition);
                return _parent is null ? inverse : inverse * _parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 direction = worldPosition - position;
            if (direction != Vector3.zero) rotation = Quaternion.LookRotation(direction, Vector3.up);
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Plain stored values here: changing pivot or sizeDelta moves nothing, and no rect,
        /// anchors or offsets are derived from them, unlike Unity's RectTransform.
        /// </summary>
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }
    }
}
