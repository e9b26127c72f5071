namespace Platform.Core.Diagnostics;

/// <summary>
/// Pure value formatters for the Health screen. A formatter is given a figure already measured and
/// only turns it into the words shown, so the wording is fixed here once.
/// </summary>
public static class Format
{
    /// <summary>
    /// A byte count as a plain number with one binary unit, with at most one decimal.
    /// </summary>
    public static string Bytes(ulong b)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
        double value = b;
        int unit = 0;
        // The loop stops at PB, so larger values stay in PB: the ulong maximum shows as 16384 PB.
        while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
        // Below 1024 the exact count is shown, e.g. 1023 B. 1536 shows as 1.5 KB, and the decimal
        // separator follows the current culture.
        return unit == 0 ? $"{b} B" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Signed overload; a negative count is shown as zero bytes.
    /// </summary>
    public static string Bytes(long b)
    {
        return b >= 0 ? Bytes((ulong)b) : "0 B";
    }

    /// <summary>A fraction as a percentage with at most one decimal, e.g. 0.8549 is 85.5%.</summary>
    public static string Percent(double f)
        => $"{f * 100.0:0.#}%";
}
