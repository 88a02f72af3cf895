// Stand-in for the Unity engine: Rect, Bounds and Ray value types.
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) =>
            new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        /// <summary>
        /// Unlike Unity's Rect, whose y and height can also be set, this stub makes them read-only;
        /// only x and width have setters.
        /// </summary>
        public float y => _y;
        public float width { get => _width; set => _width = value; }
        public float height => _height;
        public Vector2 position => new Vector2(_x, _y);
        public Vector2 center => new Vector2(_x + _width / 2f, _y + _height / 2f);
        public float xMin => MathF.Min(_x, _x + _width);
        public float yMin => MathF.Min(_y, _y + _height);
        public float xMax => MathF.Max(_x, _x + _width);
        public float yMax => MathF.Max(_y, _y + _height);

        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", _x, _y, _width, _height);
    }

    [Serializable]
    public struct Bounds
    {
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

        public Vector3 center => _center;
        public Vector3 extents => _extents;
        public Vector3 size => _extents * 2f;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 min = Vector3.Min(_center - _extents, bounds._center - bounds._extents);
            Vector3 max = Vector3.Max(_center + _extents, bounds._center + bounds._extents);
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        public override string ToString() => $"Center: {_center}, Extents: {_extents}";
    }

    public struct Ray
    {
        private Vector3 _origin;
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction) { _origin = origin; _direction = direction.normalized; }

        /// <summary>
        /// Unity's Ray also exposes its direction; here it is held privately and reached only
        /// through GetPoint.
        /// </summary>
        public Vector3 origin => _origin;

        public Vector3 GetPoint(float distance) => _origin + _direction * distance;

        public override string ToString() => $"Origin: {_origin}, Dir: {_direction}";
    }
}
