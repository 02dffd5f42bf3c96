namespace MegabonkLevels;

/// <summary>
/// Parsing for the harness's environment switches. One rule, so "DIAG=1" and "DIAG=true" mean the
/// same thing everywhere in the logs they gate, and nothing being in the environment at all is the
/// same as a nonsense value (quiet). Kept as a pure function so the rule is testable against the
/// values people actually type instead of only exercised through the diagnostics it controls.
/// </summary>
public static class EnvFlag
{
    /// <summary>
    /// True when the value is "1" or any casing of "true", after trimming. Null, empty and any
    /// other value are false, so a stray variable such as DIAG=on silently stays quiet rather
    /// than throwing or changing the harness's behaviour.
    /// </summary>
    public static bool IsEnabled(string value)
    {
        // Trimmed so values like "1 " or " TRUE" count. A null value stays null through ?. and
        // matches neither test. "01", "yes" and "on" are false.
        string normalised = value?.Trim();
        return normalised == "1" || string.Equals(normalised, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reads the named environment variable and parses it with <see cref="IsEnabled"/>.</summary>
    public static bool IsSet(string variable) => IsEnabled(Environment.GetEnvironmentVariable(variable));
}
