/*
 * Splash window: two seconds after loading, it reads saved settings and opens MainWindow when
 * CanLaunchScan is true, or first-run Setup otherwise, including when nothing is saved. Then it
 * closes itself.
 */
using MovieDatabase.Models;
using MovieDatabase.Services;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MovieDatabase
{
    public partial class TitleWindow : Window
    {
        public TitleWindow()
        {
            InitializeComponent();
            Loaded += TitleWindow_Loaded;
        }

        private async void TitleWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await BeginStartupSequenceAsync();
        }

        private async Task BeginStartupSequenceAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(2));

            AppSettings? savedSettings = SettingsService.Load();

            Window windowToShow = savedSettings?.CanLaunchScan == true
                ? new MainWindow(savedSettings.Clone())
                : new Setup(isFirstRun: true, savedSettings);

            // The next window is registered and shown before Close.
            Application.Current.MainWindow = windowToShow;
            windowToShow.Show();
            Close();
        }
    }
}
