using System;
using System.Collections;
using System.Linq;

namespace Platform.Broker.Contracts;

/// <summary>
/// Startup checks. A process started elevated inherits the environment it was given,
/// and .NET loads a profiler or startup assembly from environment variables before
/// Main runs; those are refused outright rather than reasoned through.
/// </summary>
public static class BrokerSafety
{
    /// <summary>
    /// 4096 characters.
    /// </summary>
    public const int MaxRequestChars = 1 << 12;

    /// <summary>
    /// Returns the names of variables that must not be set. Prefix matching also catches profiler
    /// path and CLSID variants.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> UnsafeEnvironment(IDictionary vars)
    {
        var bad = new System.Collections.Generic.List<string>();
        foreach (DictionaryEntry entry in vars)
        {
            // A variable with an empty value is skipped.
            if (entry.Key is not string key || entry.Value is not string value || value.Length == 0) continue;
            if (Exact.Any(x => x.Equals(key, StringComparison.OrdinalIgnoreCase))
                || Prefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                bad.Add(key);
        }
        return bad;
    }

    private static readonly string[] Exact =
    {
        "DOTNET_STARTUP_HOOKS", "DOTNET_ADDITIONAL_DEPS", "DOTNET_SHARED_STORE",
        "CORECLR_ENABLE_PROFILING", "COR_ENABLE_PROFILING", "COMPlus_EnableProfiling",
    };

    private static readonly string[] Prefixes =
    {
        "CORECLR_PROFILER", "COR_PROFILER", "DOTNET_PROFILER", "COMPlus_Profiler",
    };
}
