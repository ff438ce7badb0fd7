using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanvatro.Controls;

/// <summary>
/// A ContentControl that draws a small L-shaped ornament in each corner named by Corners, behind
/// its content. The ornaments hug the control's own bounds, so they follow its size.
/// </summary>
public class CornerOrnaments : ContentControl
{
    public static readonly DependencyProperty CornersProperty = DependencyProperty.Register(
        nameof(Corners), typeof(OrnamentCorner), typeof(CornerOrnaments),
        new FrameworkPropertyMetadata(OrnamentCorner.All, FrameworkPropertyMetadataOptions.AffectsRender));

    public OrnamentCorner Corners
    {
        get => (OrnamentCorner)GetValue(CornersProperty);
        set => SetValue(CornersProperty, value);
    }

    // Length of each arm of the L, in device-independent pixels.
    private const double ArmLength = 12;

    // A fixed grey, so the ornaments do not depend on the theme being loaded.
    private static readonly Pen OrnamentPen = CreatePen();

    private static Pen CreatePen()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x7A, 0x72, 0x68)), 1.5);
        pen.Freeze();
        return pen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth;
        var h = ActualHeight;

        // Each L runs from the end of one arm through the corner to the end of the other.
        if (Corners.HasFlag(OrnamentCorner.TopLeft))
            DrawCorner(dc, new Point(0, ArmLength), new Point(0, 0), new Point(ArmLength, 0));
        if (Corners.HasFlag(OrnamentCorner.TopRight))
            DrawCorner(dc, new Point(w - ArmLength, 0), new Point(w, 0), new Point(w, ArmLength));
        if (Corners.HasFlag(OrnamentCorner.BottomLeft))
            DrawCorner(dc, new Point(0, h - ArmLength), new Point(0, h), new Point(ArmLength, h));
        if (Corners.HasFlag(OrnamentCorner.BottomRight))
            DrawCorner(dc, new Point(w - ArmLength, h), new Point(w, h), new Point(w, h - ArmLength));
    }

    private static void DrawCorner(DrawingContext dc, Point a, Point corner, Point b)
    {
        dc.DrawLine(OrnamentPen, a, corner);
        dc.DrawLine(OrnamentPen, corner, b);
    }
}
