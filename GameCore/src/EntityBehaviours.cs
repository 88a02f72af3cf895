namespace GameCore
{
    /// <summary>
    /// A behaviour id, stored as a raw byte that content names and the world resolves to one of a CLOSED set of behaviours.
    /// </summary>
    public static class EntityBehaviours
    {
        /// <summary>Whether a stored byte names a behaviour this build has a brain for.</summary>
        public static bool IsDefined(byte value) =>
            value == (byte)EntityBehaviour.Idle || value == (byte)EntityBehaviour.Wander || value == (byte)EntityBehaviour.Roam;
    }
}
