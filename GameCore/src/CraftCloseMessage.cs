namespace GameCore
{
    /// <summary>"I am done at this crafting station." No payload: the event type alone carries it.</summary>
    public struct CraftCloseMessage { }
}
