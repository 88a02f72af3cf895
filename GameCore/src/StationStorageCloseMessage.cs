namespace GameCore
{
    /// <summary>"Close the station's storage." No payload: the event type alone carries it.</summary>
    public struct StationStorageCloseMessage { }
}
