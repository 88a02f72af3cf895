/*
 * Holds log fields whose null name or value is turned into an empty string, and a logger that
 * accepts every call and does nothing with it.
 */
namespace GameCore
{
    public readonly struct WorldLogField
    {
        public WorldLogField(string name, string value)
        {
            // Only values built through this constructor are normalised; default(WorldLogField)
            // still has a null Name and Value.
            Name = name ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public sealed class NullWorldLogger : IWorldLogger
    {
        public static readonly NullWorldLogger Instance = new NullWorldLogger();

        /// <summary>
        /// The constructor is private, so Instance is the only NullWorldLogger that exists.
        /// </summary>
        NullWorldLogger() { }

        public void Info(string eventName, string message = null) { }

        public void InfoFields(string eventName, params WorldLogField[] fields) { }

        public void Warning(string eventName, string message = null) { }

        public void WarningFields(string eventName, params WorldLogField[] fields) { }

        public void Error(string eventName, string message = null) { }

        public void ErrorFields(string eventName, params WorldLogField[] fields) { }
    }
}
