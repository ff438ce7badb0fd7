/*
 * Shows one sidebar page at a time. Setting SelectedSidebarItem, directly or through
 * NavigateCommand with a string parameter, calls NavigateTo only when SetProperty returns true.
 * NavigateTo builds each page on its first visit and reuses it after that.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using Lanvatro.Helpers;
using Lanvatro.Views;

namespace Lanvatro.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private UserControl? _currentView;
        public UserControl? CurrentView { get => _currentView; set => SetProperty(ref _currentView, value); }

        private string _selectedSidebarItem = "Home";
        public string SelectedSidebarItem
        {
            get => _selectedSidebarItem;
            set { if (SetProperty(ref _selectedSidebarItem, value)) NavigateTo(value); }
        }

        /// <summary>
        /// Holds every page built so far for the life of this view model, so returning to a page
        /// shows the same instance again.
        /// </summary>
        private readonly Dictionary<string, UserControl> _viewCache = new();

        public RelayCommand NavigateCommand { get; }

        public MainViewModel()
        {
            NavigateCommand = new RelayCommand(param =>
            {
                if (param is string target)
                    SelectedSidebarItem = target;
            });
            // The backing field already starts as "Home", so the first page is shown by calling
            // NavigateTo directly.
            NavigateTo("Home");
        }

        private void NavigateTo(string item)
        {
            if (!_viewCache.TryGetValue(item, out var view))
            {
                // An unknown name falls back to a new HomeView cached under that name, so "Foo"
                // and "Home" end up with separate HomeView instances.
                view = item switch
                {
                    "Home" => new HomeView(),
                    "Dashboard" => new DashboardView(),
                    "History" => new HistoryView(),
                    "Dictionary" => new DictionaryView(),
                    "Snippets" => new SnippetsView(),
                    "Microphone" => new MicrophoneView(),
                    "Settings" => new SettingsView(),
                    _ => new HomeView()
                };
                _viewCache[item] = view;
            }

            CurrentView = view;
        }
    }
}
