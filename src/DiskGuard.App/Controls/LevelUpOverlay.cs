/*
 * Shows a title card. Show stores the text and resets _age, Advance accumulates _age until
 * Duration passes, and OnRender derives the scale, fade and burst purely from _age. An _age of
 * double.MaxValue means nothing is shown. When the host is stopped, the card appears already
 * settled and a 2.5 s timer hides it.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskGuard.App.Controls;

/// <summary>Title and subtitle pop from centre with a pixel burst, hold, then fade.</summary>
public sealed class LevelUpOverlay : EffectElement
{
    private const double Duration = 2.6;
    private double _age = double.MaxValue;
    private string _title = "";
    private string _subtitle = "";
    private readonly DispatcherTimer _staticTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    public LevelUpOverlay()
    {
        EffectId = "LevelUp";
        _staticTimer.Tick += (_, _) => { _staticTimer.Stop(); _age = double.MaxValue; InvalidateVisual(); };
    }

    protected override bool Animated => true;

    public void Show(string title, string subtitle)
    {
        // Returns without showing anything when the LevelUp toggle is off or Fx is null.
        if (Fx?["LevelUp"] != true)
        {
            return;
        }

        _title = title;
        _subtitle = subtitle;
        _age = 0;
        if (!(Fx?.IsRunning ?? false))
        {
            _age = 0.6; // skip the burst - just hold the text briefly
            _staticTimer.Start();
        }

        InvalidateVisual();
    }

    protected override bool Advance(double dt)
    {
        if (_age > Duration)
        {
            return false;
        }

        _age += dt;
        return true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_age > Duration || string.IsNullOrEmpty(_title))
        {
            return;
        }

        // Pop: 0.4 -> 1.15 over 0.35s, settle to 1.0 by 0.5s.
        var scale = _age < 0.35 ? 0.4 + 0.75 * (_age / 0.35)
                  : _age < 0.5 ? 1.15 - (_age - 0.35) / 0.15 * 0.15 : 1.0;
        // The fade takes the last 0.6 s: at _age 2.3 alpha is 0.5. Scale examples: _age 0.2 gives
        // 0.83, 0.35 gives 1.15 and 0.425 gives 1.075.
        var alpha = _age > Duration - 0.6 ? Math.Max(0, (Duration - _age) / 0.6) : 1.0;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);

        // Opacity is pushed before the particles so they fade with the text. The scale is pushed
        // after them, so only the text pops.
        dc.PushOpacity(alpha);

        // Jitter pixels burst outward.
        var rng = new Random(42);
        var gold = ThemeColor("Watch", Colors.Gold);
        // Re-seeding with 42 on every render gives the 28 particles the same directions and speeds
        // each frame, so only _age moves them. Travel stops at 0.8 s and is stretched 1.6×
        // horizontally and 0.7× vertically.
        for (var i = 0; i < 28; i++)
        {
            var angle = rng.NextDouble() * Math.PI * 2;
            var speed = 60 + rng.NextDouble() * 160;
            var age = Math.Min(1, _age / 0.8);
            var px = centre.X + Math.Cos(angle) * speed * age * 1.6;
            var py = centre.Y + Math.Sin(angle) * speed * age * 0.7;
            var size = 4 + rng.Next(3) * 2;
            dc.DrawRectangle(Frozen(i % 3 == 0 ? ThemeColor("Accent", Colors.Cyan) : gold), null,
                new Rect(px, py, size, size));
        }

        dc.PushTransform(new ScaleTransform(scale, scale, centre.X, centre.Y));

        // Chunky pixel title: shadow + gold fill, centred on the burst.
        var ft = Text(_title, "Font.Display", 44, ThemeBrush("Brush.Watch"));
        var shadow = Text(_title, "Font.Display", 44, Frozen(Color.FromArgb(176, 0, 0, 0)));
        // The title's bottom edge sits on the centre, and the shadow is the same text offset 4 dp
        // right and down.
        dc.DrawText(shadow, new Point(centre.X - ft.Width / 2 + 4, centre.Y - ft.Height + 4));
        dc.DrawText(ft, new Point(centre.X - ft.Width / 2, centre.Y - ft.Height));

        // Subtitle below the title.
        var sub = Text(_subtitle, "Font.Display", 14, ThemeBrush("Brush.Text"));
        dc.DrawText(sub, new Point(centre.X - sub.Width / 2, centre.Y + 10));

        // Pops must undo the pushes in reverse order.
        dc.Pop(); // transform
        dc.Pop(); // opacity
    }
}
