/*
 * A thin bar fills a left-aligned Border to a fraction of its own width. Value is clamped to 0–1.
 * Each change of Value or of the control's size re-runs Sync, which sets the fill width to
 * ActualWidth × Value; for example, a bar 152 px wide at 0.25 gives a 38 px fill.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;

namespace GalriTo.Controls;

internal sealed class SimpleProgressBar : Grid
{
    private readonly Border _fill;
    private double _value;

    public SimpleProgressBar()
    {
        Height = 8;
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0, 0, 0));
        _fill = new Border
        {
            Background = TryGold() ?? new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xD4, 0xA6, 0x4A)),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Children.Add(_fill);
        SizeChanged += (_, _) => Sync();
    }

    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0d, 1d);
            Sync();
        }
    }

    public Brush Fill
    {
        get => _fill.Background;
        set => _fill.Background = value;
    }

    private void Sync()
    {
        // Before the first layout ActualHeight is 0, so the fill falls back to the declared
        // Height.
        _fill.Height = ActualHeight > 0 ? ActualHeight : Height;
        _fill.Width = Math.Max(0d, ActualWidth * _value);
    }

    private static Brush? TryGold()
    {
        // Returns null when there is no Application, the key is missing, or the resource is not a
        // Brush, so the hard-coded gold colour is used.
        try { return Application.Current?.Resources["BrushGold"] as Brush; }
        catch { return null; }
    }
}
