using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// Who is told about what: a subject is in view within <see cref="ViewRange"/>, and one
    /// already shown stays until it is <see cref="KeepPadding"/> further out, so a body at the
    /// edge does not flicker in and out.
    /// </summary>
    public static class InterestRules
    {
        private const float ViewRange = 80f;
        private const float KeepPadding = 10f;

        public static bool IsInView(Vector3 viewer, Vector3 subject, bool alreadyVisible)
        {
            float range = alreadyVisible ? ViewRange + KeepPadding : ViewRange;
            // Squared distances avoid a square root.
            return Vector3.DistanceSquared(viewer, subject) <= range * range;
        }
    }
}
