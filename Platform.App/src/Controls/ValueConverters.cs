/*
 * Binding converters that turn view-model values into Visibility, theme brushes and display text.
 * All of them are one-way, and each ConvertBack throws NotSupportedException. The brush converters
 * look up keys in the application's resources, so those keys must be defined there.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Platform.Core.Diagnostics;

namespace Platform.App.Controls;

using System;

/// <summary>
/// Visible when an odd number of three flags hold: the value is true, Invert is set, or the
/// parameter is "invert". A true value with Invert set gives Collapsed, and any non-bool value
/// counts as false.
/// </summary>
public sealed class BoolToVisibility : IValueConverter
{
    /// <summary>Used when the property is set directly (XAML), where a ConverterParameter is not possible.</summary>
    public bool Invert { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        (value is true) ^ Invert ^ (p as string == "invert") ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class NullToVisibility : IValueConverter
{
    /// <summary>
    /// Null collapses and anything else shows; the "invert" parameter swaps the two.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value == null ^ (p as string == "invert") ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class EmptyToVisibility : IValueConverter
{
    /// <summary>
    /// Only a boxed int equal to 0 counts as empty, so null or a long 0 counts as non-empty and
    /// collapses unless inverted.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        (value is int n && n == 0) != (p as string == "invert") ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class SeverityToBrush : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        var app = Application.Current;
        // Any Severity other than the three named, or a value that is not a Severity, falls back
        // to LowBrush.
        string key = value is Severity s ? s switch
        {
            Severity.Critical => "CriticalBrush",
            Severity.High => "HighBrush",
            Severity.Medium => "MediumBrush",
            _ => "LowBrush"
        } : "LowBrush";
        return app.FindResource(key);
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class StatusToBrush : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        var app = Application.Current;
        // NoIssuesFound has its own OkBrush, while unlisted statuses and non-status values use
        // LowBrush.
        string key = value is AreaStatus s ? s switch
        {
            AreaStatus.Critical => "CriticalBrush",
            AreaStatus.NeedsAttention => "HighBrush",
            AreaStatus.MinorIssues => "MediumBrush",
            AreaStatus.NoIssuesFound => "OkBrush",
            _ => "LowBrush"
        } : "LowBrush";
        return app.FindResource(key);
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class BytesToText : IValueConverter
{
    /// <summary>
    /// Doubles below 1, negatives included, print as "0", and larger doubles are truncated to long,
    /// so 1536.9 is formatted as 1536. Null gives an empty string, and other types give their
    /// ToString.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value switch
    {
        long b => Format.Bytes(b),
        ulong u => Format.Bytes(u),
        double d when d < 1 => "0",
        double d => Format.Bytes((long)d),
        null => "",
        _ => value.ToString() ?? ""
    };
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>SolidColorBrush freezing helper.</summary>
public static class BrushFactory
{
    public static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        // A frozen brush can no longer be changed and can be shared across threads and elements.
        b.Freeze();
        return b;
    }
}

/// <summary>First letter of a string, uppercased - for the app's initial badge. Never throws on odd input.</summary>
public sealed class FirstLetterConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Non-string or empty input gives "?", as does all-whitespace input after trimming; "
        // excel" gives "E", uppercased without regard to culture.
        if (value is not string s || s.Length == 0) return "?";
        var trimmed = s.TrimStart();
        if (trimmed.Length == 0) return "?";
        return char.ToUpperInvariant(trimmed[0]).ToString();
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
