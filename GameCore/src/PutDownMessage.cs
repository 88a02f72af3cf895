namespace GameCore
{
    /// <summary>"Put down what I am carrying." No payload: the event type alone carries it.</summary>
    public struct PutDownMessage { }
}
