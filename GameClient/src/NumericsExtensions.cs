/*
 * Converts 3D vectors between System.Numerics and Unity types, copying each component.
 */
using UnityEngine;

namespace GameClient
{
    public static class NumericsExtensions
    {
        public static Vector3 ToUnity(this System.Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static System.Numerics.Vector3 ToNumerics(this Vector3 v) => new System.Numerics.Vector3(v.x, v.y, v.z);
    }
}
