/*
 * Looks up a character's position by id, or finds the nearest character within a radius of a
 * point, with success reported through the bool.
 */
using System.Numerics;

namespace GameCore;

public interface ICharacterPositions
{
    bool TryGetPosition(int characterId, out Vector3 position);

    bool TryFindNearest(Vector3 from, float radius, out int characterId, out Vector3 position);
}
