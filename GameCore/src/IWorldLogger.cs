/*
 * Logging contract for world events at three severities; each severity takes an event name with
 * either an optional free-text message or a params list of WorldLogField values.
 */
using System.Numerics;

namespace GameCore;

public interface IWorldLogger
{
    void Info(string eventName, string? message = null);
    void InfoFields(string eventName, params WorldLogField[] fields);
    void Warning(string eventName, string? message = null);
    void WarningFields(string eventName, params WorldLogField[] fields);
    void Error(string eventName, string? message = null);
    void ErrorFields(string eventName, params WorldLogField[] fields);
}
