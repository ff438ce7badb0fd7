/*
 * Shows a small pill-shaped overlay that signals recording or processing, centred near the bottom
 * of the work area and animated in and out by scaling. Once its handle exists, Win32 extended
 * styles are added so it does not take focus and is treated as a tool window. ShowForState picks
 * the panel, sets the width, positions the window, shows it and scales it up. HideOverlay scales
 * it down and hides it at the end, unless a new show request arrived in the meantime.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Lanvatro.Models;

namespace Lanvatro.Views;

public partial class DictationOverlayWindow : Window
{
    /// <summary>
    /// Holds the latest requested visibility, so a hide animation that finishes after a newer
    /// ShowForState does not hide the window.
    /// </summary>
    private bool _shouldBeVisible;

    public DictationOverlayWindow()
    {
        InitializeComponent();
    }

    // MARK: - WS_EX_NOACTIVATE

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        // The handle can still be zero here, and in that case the styles are left unchanged.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        // The new flags are ORed into the current extended style so the other bits are kept.
        var exStyle = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }

    // MARK: - Public API

    public void ShowForState(LanvatroState state)
    {
        _shouldBeVisible = true;

        // Any state other than Recording or Processing leaves panel visibility and width
        // unchanged, but the window is still positioned, shown and animated.
        if (state == LanvatroState.Recording)
        {
            RecordingPanel.Visibility = Visibility.Visible;
            ProcessingPanel.Visibility = Visibility.Collapsed;
            Width = 140;
        }
        else if (state == LanvatroState.Processing)
        {
            RecordingPanel.Visibility = Visibility.Collapsed;
            ProcessingPanel.Visibility = Visibility.Visible;
            Width = 140;
        }

        // This runs after Width is set, because the horizontal centring depends on it.
        PositionOnScreen();

        if (!IsVisible)
        {
            Show();
        }

        AnimateScale(0, 1);
    }

    public void HideOverlay()
    {
        _shouldBeVisible = false;
        AnimateScale(1, 0, onCompleted: () =>
        {
            if (!_shouldBeVisible)
            {
                Hide();
            }
        });
    }

    /// <summary>
    /// Update audio level — passes through to the waveform control.
    /// </summary>
    public void UpdateAudioLevel(float level)
    {
        Waveform.AudioLevel = level;
    }

    // MARK: - Positioning

    private void PositionOnScreen()
    {
        var workArea = SystemParameters.WorkArea;
        // For example, a work area starting at 0 and 1920 wide with Width 140 gives Left = 0 +
        // (1920 − 140) / 2 = 890.
        Left = workArea.Left + (workArea.Width - Width) / 2;
        // The window sits 80 units above the bottom edge of the work area.
        Top = workArea.Bottom - Height - 80;
    }

    // MARK: - Animation

    private void AnimateScale(double from, double to, Action? onCompleted = null)
    {
        var dur = TimeSpan.FromMilliseconds(300);
        var ease = new ElasticEase { Oscillations = 1, Springiness = 8, EasingMode = EasingMode.EaseOut };

        var scaleXAnim = new DoubleAnimation(from, to, dur) { EasingFunction = ease };
        var scaleYAnim = new DoubleAnimation(from, to, dur) { EasingFunction = ease };

        // Only the X animation reports completion; both animations share one duration, so this
        // marks the end of the whole scale.
        if (onCompleted != null)
        {
            scaleXAnim.Completed += (_, _) => onCompleted();
        }

        PillScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleXAnim);
        PillScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleYAnim);
    }

    // MARK: - Win32 Interop

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
