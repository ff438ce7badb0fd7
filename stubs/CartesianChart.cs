// Stand-in for the CartesianChart control of the LiveChartsCore.SkiaSharpView.WPF package (not served here): only
// the properties Lanvatro sets. Drawing is left to the served LiveChartsCore.SkiaSharpView package: an in-memory
// SKCartesianChart of the control's size is rendered to a PNG and shown as a picture, so there are no tooltips,
// animations or interaction.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>Shows a cartesian chart as a picture, redrawn when its series, axes or size change.</summary>
public class CartesianChart : Control
{
    // One in-memory chart is reused for every redraw.
    private readonly SKCartesianChart _chart = new() { Background = SKColors.Transparent };
    private BitmapSource? _image;

    public CartesianChart()
    {
        SizeChanged += (_, _) => Redraw();
    }

    public IEnumerable<ISeries> Series
    {
        get => _chart.Series;
        set { _chart.Series = value; Redraw(); }
    }

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => _chart.XAxes;
        set { _chart.XAxes = value; Redraw(); }
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => _chart.YAxes;
        set { _chart.YAxes = value; Redraw(); }
    }

    // The remaining properties take effect at the next redraw.
    public CoreDrawMarginFrame? DrawMarginFrame
    {
        get => _chart.DrawMarginFrame;
        set => _chart.DrawMarginFrame = value;
    }

    public Paint? TooltipBackgroundPaint
    {
        get => _chart.TooltipBackgroundPaint;
        set => _chart.TooltipBackgroundPaint = value;
    }

    public Paint? TooltipTextPaint
    {
        get => _chart.TooltipTextPaint;
        set => _chart.TooltipTextPaint = value;
    }

    private void Redraw()
    {
        // Nothing is drawn until layout has given the control a size; SizeChanged then draws it.
        if (ActualWidth < 1 || ActualHeight < 1) return;

        _chart.Width = (int)ActualWidth;
        _chart.Height = (int)ActualHeight;
        using var png = new MemoryStream();
        _chart.SaveImage(png, SKEncodedImageFormat.Png, 100);
        png.Position = 0;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes now, so the stream can be disposed.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = png;
        image.EndInit();
        image.Freeze();
        _image = image;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_image is not null)
            dc.DrawImage(_image, new Rect(RenderSize));
    }
}
