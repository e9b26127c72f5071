/*
 * Draws a circular gauge directly in OnRender: a track circle, then a value arc from 12 o'clock
 * clockwise, then a centered label. Every property is registered with AffectsRender, so any change
 * triggers a fresh render. Value is read as a fraction: NaN becomes 0 and the result is clamped to
 * 0-1 before any geometry is built.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Platform.App.Controls;

/// <summary>
/// A circular gauge: a track ring with an arc drawn clockwise from 12 o'clock, and the
/// value in the middle.
/// </summary>
public sealed class RingGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Fraction 0-1. Clamped, and NaN reads as 0 - a gauge must never throw.</summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public static readonly DependencyProperty ArcBrushProperty =
        DependencyProperty.Register(nameof(ArcBrush), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush ArcBrush { get => (Brush)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromArgb(0x28, 0x80, 0x80, 0x80)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    /// <summary>
    /// Null by default. Only null switches to the percentage label, so an empty string gives an
    /// empty label.
    /// </summary>
    public static readonly DependencyProperty CenterTextProperty =
        DependencyProperty.Register(nameof(CenterText), typeof(string), typeof(RingGauge),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Defaults to the percentage. Set it when the number means something else (2.4 GHz).</summary>
    public string CenterText { get => (string)GetValue(CenterTextProperty); set => SetValue(CenterTextProperty, value); }

    /// <summary>
    /// The center text brush. It is TextElement.Foreground, so the foreground set on an ancestor
    /// follows through, as it does for text.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(RingGauge),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The ring is fitted to the shorter side, so a non-square element gets a centered circle.
        var size = Math.Min(ActualWidth, ActualHeight);
        // When the ring is too small for the stroke, nothing is drawn, not even the label; for
        // example, Thickness 10 with a 20-unit side.
        if (size <= Thickness * 2) return;

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // A pen straddles its path, so subtracting Thickness keeps the outer edge at size/2: a
        // 100x80 element with Thickness 10 gives radius 35 and an outer edge at 40.
        var radius = (size - Thickness) / 2;

        // Track: the full circle in a neutral tint, so an unfilled ring still reads as a gauge.
        dc.DrawEllipse(null, new Pen(TrackBrush, Thickness), center, radius, radius);

        var v = Math.Clamp(double.IsNaN(Value) ? 0 : Value, 0, 1);
        // Fractions up to 0.001 draw no arc and leave just the track.
        if (v > 0.001)
        {
            var pen = new Pen(ArcBrush, Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };

            // Near full, the start and end points would coincide, and an arc between equal points
            // draws nothing, so a whole circle is drawn instead.
            if (v >= 0.999)
            {
                dc.DrawEllipse(null, pen, center, radius, radius);
            }
            else
            {
                // From the top (12 o'clock), clockwise.
                const double start = -Math.PI / 2;
                // Screen y grows downward, so increasing angles turn clockwise: v = 0.25 gives end
                // = 0, which puts p1 at 3 o'clock.
                var end = start + (v * 2 * Math.PI);
                var p0 = new Point(center.X + radius * Math.Cos(start), center.Y + radius * Math.Sin(start));
                var p1 = new Point(center.X + radius * Math.Cos(end), center.Y + radius * Math.Sin(end));

                var fig = new StreamGeometry();
                using (var g = fig.Open())
                {
                    g.BeginFigure(p0, false, false);
                    // Two arcs join any two points on the circle, and isLargeArc picks the one
                    // over 180 degrees; v = 0.75 runs through 3 and 6 o'clock to 9 rather than
                    // back across the top.
                    g.ArcTo(p1, new Size(radius, radius), 0,
                        isLargeArc: v > 0.5, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
                }
                fig.Freeze();
                dc.DrawGeometry(null, pen, fig);
            }
        }

        // The label uses the clamped v, so a Value of 1.7 reads 100%, and the "0" format rounds,
        // so 0.456 gives 46%.
        var label = CenterText ?? (v * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%";
        var dpi = VisualTreeHelper.GetDpi(this);
        // Font size scales with the ring at 22% of size, with a floor of 11: size 80 gives 17.6
        // and size 40 gives 11.
        var fc = new FormattedText(label,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            Math.Max(11, size * 0.22),
            Foreground,
            dpi.PixelsPerDip);

        dc.DrawText(fc, new Point(center.X - fc.Width / 2, center.Y - fc.Height / 2));
    }
}
