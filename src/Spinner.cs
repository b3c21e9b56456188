/*
 * Shows indeterminate progress as a spinning quarter arc. Becoming visible starts an endless
 * 0.9-second turn on the shared rotation, becoming hidden removes it, and OnRender draws the still
 * arc that the rotation turns.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ablage;

/// <summary>
/// A quarter arc in the accent colour that turns while visible — indeterminate progress.
/// </summary>
public sealed class Spinner : FrameworkElement
{
    private readonly RotateTransform _rot = new();

    public Spinner()
    {
        Width = Height = 14;
        // A centred origin makes the arc turn about its middle, not the top-left corner.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _rot;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                _rot.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
            else
                _rot.BeginAnimation(RotateTransform.AngleProperty, null);
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        var pen = new Pen((Brush)Application.Current.Resources["Accent"], 1.8)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The 1.5 inset keeps the 1.8-wide stroke inside the box; at width 14 the radius is 5.5.
        var r = ActualWidth / 2 - 1.5;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            // Runs clockwise from the top point to the right point, one quarter circle.
            ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
            ctx.ArcTo(new Point(c.X + r, c.Y), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
        }
        dc.DrawGeometry(null, pen, geo);
    }
}
