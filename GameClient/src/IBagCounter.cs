/*
 * Interface for a counter that bag slots are handed to, checked against, and pointer-tested.
 */
using UnityEngine;

namespace GameClient
{
    public interface IBagCounter
    {
        bool IsCounterOpen { get; }

        void HandOver(int bagSlot);

        bool Refuses(int bagSlot);

        bool Holds(int bagSlot);

        bool ContainsPointer(Vector2 guiPoint);
    }
}
