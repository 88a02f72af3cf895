/*
 * Keeps the content's entity spawners in one array and hands them out by zero-based index; a null
 * array counts as empty.
 */
using System;

namespace GameCore
{
    /// <summary>
    /// The content-owned entity spawners.
    /// </summary>
    public sealed class EntitySpawnerSet
    {
        private readonly EntitySpawner[] _spawners;

        public EntitySpawnerSet(EntitySpawner[] spawners)
        {
            // The caller's array is stored without copying, so later edits to it show through
            // here.
            _spawners = spawners ?? Array.Empty<EntitySpawner>();
        }

        public int Count => _spawners.Length;

        public EntitySpawner At(int index) => _spawners[index];

        public static readonly EntitySpawnerSet Empty = new EntitySpawnerSet(Array.Empty<EntitySpawner>());
    }
}
