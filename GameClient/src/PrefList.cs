/*
 * Declares two enumerations: three audio channels and eleven KeyAction values.
 */
using UnityEngine;

namespace GameClient
{
    public enum AudioChannel { Effects, Ambient, Music }
    public enum KeyAction {
        Interact, Inventory, Character, Skills, Journal, Party, NextTarget,
        Jump, Descend, Emotes, AutoWalk
    }
}
