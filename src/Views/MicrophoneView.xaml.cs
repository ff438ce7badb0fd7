/*
 * Fills the device picker with a system-default entry followed by the recorder's devices, selects
 * the one stored in settings, and saves later user picks back to settings. The _loading flag is
 * shared between load and change handling so that selections made in code are not written back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lanvatro.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lanvatro.Views;

public partial class MicrophoneView : UserControl
{
    private readonly AudioRecorder _recorder;
    private readonly SettingsService _settings;
    /// <summary>
    /// Stays true while OnLoaded sets ItemsSource and SelectedItem, because those assignments can
    /// raise Device_Changed and would otherwise save the selection just read.
    /// </summary>
    private bool _loading = true;

    public MicrophoneView()
    {
        InitializeComponent();

        _recorder = App.Services.GetRequiredService<AudioRecorder>();
        _settings = App.Services.GetRequiredService<SettingsService>();

        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loading = true;
        var devices = new List<DeviceItem>
        {
            new(null, Lanvatro.Resources.Strings.Common_SystemDefault)
        };
        devices.AddRange(_recorder.GetDevices().Select(d => new DeviceItem(d.Id, d.Name)));

        CmbDevices.ItemsSource = devices;
        CmbDevices.DisplayMemberPath = "Name";

        var selected = _settings.Settings.SelectedMicrophoneId;
        var match = devices.FirstOrDefault(i => i.Id == selected);
        // If the saved ID is no longer among the listed devices, the system-default entry is
        // selected instead.
        CmbDevices.SelectedItem = match ?? devices[0];
        _loading = false;
    }

    private void Device_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (CmbDevices.SelectedItem is DeviceItem item)
        {
            _settings.Settings.SelectedMicrophoneId = item.Id;
            _settings.Save();
        }
    }

    private record DeviceItem(string? Id, string Name);
}
