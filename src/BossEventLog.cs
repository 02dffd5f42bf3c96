/*
 * Builds boss-event log lines by prefixing the event name and an optional value.
 */
namespace MegabonkLevels;

public static class BossEventLog
{
    public static string Format(string eventName) => Prefix + eventName;
    public static string Format<T>(string eventName, T value) => Prefix + eventName + " " + value;
    private const string Prefix = "BossEvents: ";
}
