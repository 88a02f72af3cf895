/*
 * Bit flags for held movement buttons, so several can be combined in one byte.
 */
using System;

namespace GameCore;

[Flags]
public enum InputButtons : byte
{
    None = 0,
    Jump = 1 << 0,
    Ascend = 1 << 1,
    Descend = 1 << 2,
}
