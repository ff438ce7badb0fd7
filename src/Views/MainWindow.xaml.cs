using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Lanvatro.Views;

public partial class MainWindow : Window
{
    public bool ForceClose { get; set; }
    private readonly Dictionary<string, Button> _sidebarButtons = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Keys must match each button's Tag in XAML, because clicks pass the Tag to
        // UpdateActiveButton.
        _sidebarButtons["Home"] = BtnHome;
        _sidebarButtons["Dashboard"] = BtnDashboard;
        _sidebarButtons["History"] = BtnHistory;
        _sidebarButtons["Dictionary"] = BtnDictionary;
        _sidebarButtons["Snippets"] = BtnSnippets;
        _sidebarButtons["Microphone"] = BtnMicrophone;
        _sidebarButtons["Settings"] = BtnSettings;

        // Highlights the initial sidebar item only when the DataContext is a MainViewModel.
        if (DataContext is ViewModels.MainViewModel vm)
        {
            UpdateActiveButton(vm.SelectedSidebarItem);
        }
    }

    private void SidebarButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
        {
            UpdateActiveButton(tag);
            // The Tag doubles as the navigation key MainViewModel switches views by.
            (DataContext as ViewModels.MainViewModel)?.NavigateCommand.Execute(tag);
        }
    }

    private void UpdateActiveButton(string active)
    {
        foreach (var (tag, btn) in _sidebarButtons)
        {
            // Every button is restyled on each call, so exactly one button ends up active when the
            // tag matches. A resource reference follows the theme when ThemeManager swaps it.
            btn.SetResourceReference(StyleProperty,
                tag == active ? "SidebarButtonActiveStyle" : "SidebarButtonStyle");
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // When ForceClose is set the close goes ahead and is never turned into a hide.
        if (ForceClose)
            return;

        // If a tray icon exists, hide to tray instead of closing
        if (Application.Current is App { HasTrayIcon: true })
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            // With no tray icon a hidden window could not be reopened, so closing ends the
            // application.
            Application.Current.Shutdown();
        }
    }
}
