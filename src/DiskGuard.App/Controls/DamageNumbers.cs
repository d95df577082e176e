/*
 * Each change of Value adds a floating label. Advance ages the labels and drops them past
 * Lifetime, and OnRender moves each one from the bottom edge to the top while it fades.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Controls;

/// <summary>Arcadeish numbers floating upward whenever the value changes, at most one every 0.3 s.</summary>
public sealed class DamageNumbers : EffectElement
{
    private const double Lifetime = 1.4;

    public DamageNumbers() => EffectId = "DamageNumbers";

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double?), typeof(DamageNumbers),
            new PropertyMetadata(null, (d, e) => ((DamageNumbers)d).Spawn(e.NewValue as double?)));

    private readonly List<(string Text, double X, double Age, bool Crit)> _items = [];
    private readonly Random _rng = new(16);
    private double _lastSpawn = double.NegativeInfinity;

    /// <summary>The value whose changes spawn the numbers.</summary>
    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    protected override bool Animated => true;

    private void Spawn(double? value)
    {
        // Null, zero or negative values, a stopped host, or less than 0.3 of Time since the last
        // label all spawn nothing. WPF calls the callback only when the value actually changes.
        if (value is not { } v || v <= 0 || Fx?.IsRunning != true || Time - _lastSpawn < 0.3)
        {
            return;
        }

        _lastSpawn = Time;
        // The x position is a 0.1 to 0.9 fraction of the width. About 15% of labels become crits,
        // drawn larger in the Critical colour.
        _items.Add((v.ToString("N0", CultureInfo.CurrentCulture), 0.1 + _rng.NextDouble() * 0.8, 0,
            _rng.NextDouble() < 0.15));
    }

    protected override bool Advance(double dt)
    {
        // Walks backwards so RemoveAt doesn't shift unvisited items. The tuple is a copy, so the
        // aged value must be written back.
        for (var i = _items.Count - 1; i >= 0; i--)
        {
            var it = _items[i];
            it.Age += dt;
            if (it.Age > Lifetime)
            {
                _items.RemoveAt(i);
            }
            else
            {
                _items[i] = it;
            }
        }

        return true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        foreach (var (text, x, age, crit) in _items)
        {
            var t = age / Lifetime;
            // Opacity 1 − t² stays high early and then drops: 0.75 at mid-life and 0 at the end.
            var brush = new SolidColorBrush(Alpha(ThemeColor(crit ? "Critical" : "Watch", Colors.Gold), 1 - t * t));
            var ft = Text(text, "Font.Display", crit ? 20 : 15, brush);
            var y = ActualHeight - ft.Height - t * (ActualHeight - ft.Height);
            dc.DrawText(ft, new Point(x * ActualWidth - ft.Width / 2, y));
        }
    }
}
