/*
 * Carries one character's batch of input commands, oldest first, newest last.
 */
namespace GameCore;

public struct InputMessage
{
    public int CharacterId;
    public InputCommand[] Commands; // non-empty, oldest first
    public InputCommand Newest => Commands[Commands.Length - 1];
}
