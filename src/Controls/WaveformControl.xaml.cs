/*
 * Animates seven white bars as a level meter driven by AudioLevel, which is read only on each
 * timer tick. A DispatcherTimer fires about every 33 ms while the control is visible and stops
 * when it is hidden. Each tick smooths the level, then sets each bar's height, opacity and
 * vertical centering from two sine waves with fixed per-bar phase offsets and a center-weighted
 * envelope.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Lanvatro.Controls;

public partial class WaveformControl
{
    public float AudioLevel { get; set; }

    private const int BarCount = 7;
    private const double BarWidth = 5;
    private const double BarGap = 4;
    private const double MinHeight = 6;
    private const double MaxHeight = 40;

    private readonly Rectangle[] _bars = new Rectangle[BarCount];
    private readonly DispatcherTimer _timer;
    private float _smoothedLevel;

    private static readonly double[] BarPhaseOffsets = ComputePhaseOffsets();

    public WaveformControl()
    {
        InitializeComponent();

        for (var i = 0; i < BarCount; i++)
        {
            var bar = new Rectangle { Width = BarWidth, RadiusX = 1.5, RadiusY = 1.5, Fill = Brushes.White };
            _bars[i] = bar;
            BarCanvas.Children.Add(bar);
            // Bars sit 9 units apart (width 5 plus gap 4), so the last bar starts at x=54.
            Canvas.SetLeft(bar, i * (BarWidth + BarGap));
        }

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += OnTick;

        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) _timer.Start();
            else _timer.Stop();
        };
    }

    private static double[] ComputePhaseOffsets()
    {
        var offsets = new double[BarCount];
        for (var i = 0; i < BarCount; i++)
            offsets[i] = (i * 2.7 + 0.3) % (2 * Math.PI);
        return offsets;
    }

    private static double Envelope(int i)
    {
        const double center = (BarCount - 1) / 2.0;
        var dist = Math.Abs(i - center) / center;
        // The center bar (i=3) gets 1.0 and the two outer bars get 0.6.
        return 1.0 - dist * dist * 0.4;
    }

    private void OnTick(object? sender, EventArgs? e)
    {
        // Keeps 35% of the previous value, so a jump from 0 to 1 reads 0.65, then about 0.88.
        _smoothedLevel = _smoothedLevel * 0.35f + AudioLevel * 0.65f;
        var t = Environment.TickCount64 / 1000.0;

        for (var i = 0; i < BarCount; i++)
        {
            var envelope = Envelope(i);
            var phase = BarPhaseOffsets[i];
            var primary = (Math.Sin(phase + t * 4.5) + 1) / 2;
            var detail = (Math.Sin(phase * 1.7 + t * 6.2) + 1) / 2;
            var noise = primary * 0.65 + detail * 0.35;
            var height = MinHeight + _smoothedLevel * envelope * noise * (MaxHeight - MinHeight);
            // Only takes effect when AudioLevel falls outside 0..1; inside that range heights
            // already stay within 6..40.
            height = Math.Clamp(height, MinHeight, MaxHeight);

            _bars[i].Opacity = 0.4 + _smoothedLevel * noise * 0.6;
            _bars[i].Height = height;
            Canvas.SetTop(_bars[i], (ActualHeight - height) / 2);
        }
    }
}
