/*
 * Collects the API key, API endpoint and SQL connection string, either on first run or as a
 * settings dialog opened by MainWindow. The primary button requires all three, saves them with
 * SettingsService, then checks the endpoint with MovieApiClient and the database with
 * SearchRepository. Problems appear as warnings that do not undo the save. First run then opens
 * MainWindow; dialog mode closes with DialogResult true so the caller reads SavedSettings.
 */
using MovieDatabase.Models;
using MovieDatabase.Services;
using System;
using System.Text;
using System.Windows;

namespace MovieDatabase
{
    public partial class Setup : Window
    {
        private readonly bool _isFirstRun;
        private readonly MovieApiClient _movieApiClient = new MovieApiClient();
        private readonly SearchRepository _searchRepository = new SearchRepository();
        /// <summary>
        /// Stops a second click from starting another save while the async work is in progress.
        /// </summary>
        private bool _isSaving;

        /// <summary>
        /// Not null after construction: it starts from the Clone of the existing settings or a
        /// default instance, and is replaced only after a successful save.
        /// </summary>
        public AppSettings? SavedSettings { get; private set; }

        public Setup() : this(isFirstRun: true, SettingsService.Load())
        {
        }

        public Setup(bool isFirstRun, AppSettings? existingSettings)
        {
            InitializeComponent();

            _isFirstRun = isFirstRun;
            SavedSettings = existingSettings?.Clone() ?? new AppSettings();

            ApplyMode();
            PopulateFields(SavedSettings);
        }

        private void ApplyMode()
        {
            Title = _isFirstRun ? "Movie Database - Setup" : "Movie Database - Settings";
            headerLabel.Content = _isFirstRun ? "Setup:" : "Settings:";
            primaryActionButton.Content = _isFirstRun ? "Start Scanning" : "Save and Close";
        }

        private void PopulateFields(AppSettings settings)
        {
            apiKeyTextBox.Text = settings.ApiKey;
            apiEndpointTextBox.Text = settings.ApiEndpoint;
            sqlConnectionStringTextBox.Text = settings.SqlConnectionString;
        }

        /// <summary>
        /// Shows a warning and returns null when any trimmed field is blank; otherwise builds
        /// settings marked as configured.
        /// </summary>
        private AppSettings? CreateSettingsFromInputs()
        {
            string apiKey = apiKeyTextBox.Text.Trim();
            string apiEndpoint = apiEndpointTextBox.Text.Trim();
            string sqlConnectionString = sqlConnectionStringTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(apiKey) ||
                string.IsNullOrWhiteSpace(apiEndpoint) ||
                string.IsNullOrWhiteSpace(sqlConnectionString))
            {
                MessageBox.Show(
                    this,
                    "All fields are required before continuing.",
                    "Missing Information",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return new AppSettings
            {
                ApiKey = apiKey,
                ApiEndpoint = apiEndpoint,
                SqlConnectionString = sqlConnectionString,
                IsConfigured = true
            };
        }

        private async void PrimaryActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving)
            {
                return;
            }

            AppSettings? settings = CreateSettingsFromInputs();
            if (settings is null)
            {
                return;
            }

            _isSaving = true;
            primaryActionButton.IsEnabled = false;

            try
            {
                // Saving comes first, so the settings are kept even if a later check fails. An
                // exception from saving or from either check lands in the catch below, and the
                // window stays open.
                await SettingsService.SaveAsync(settings);
                SavedSettings = settings.Clone();

                var warnings = new List<string>();

                string? apiWarning = await _movieApiClient.ValidateEndpointAsync(settings.ApiEndpoint);
                if (!string.IsNullOrWhiteSpace(apiWarning))
                {
                    warnings.Add(apiWarning);
                }

                var databaseCheck = await _searchRepository.EnsureDatabaseAndTableAsync(settings.SqlConnectionString);
                // Only a failed check that carries a non-blank message adds a warning.
                if (!databaseCheck.Success && !string.IsNullOrWhiteSpace(databaseCheck.WarningMessage))
                {
                    warnings.Add(databaseCheck.WarningMessage);
                }

                if (warnings.Count > 0)
                {
                    var warningMessage = new StringBuilder("Settings saved with warnings:");

                    foreach (var warning in warnings)
                    {
                        // Two line breaks before each entry put a blank line between the header
                        // and each "- " item.
                        warningMessage.AppendLine();
                        warningMessage.AppendLine();
                        warningMessage.Append("- ");
                        warningMessage.Append(warning);
                    }

                    MessageBox.Show(
                        this,
                        warningMessage.ToString(),
                        "Warnings",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                if (_isFirstRun)
                {
                    // The new window is made the application's main window and shown before this
                    // one closes, so an open window remains.
                    var mainWindow = new MainWindow(SavedSettings.Clone());
                    Application.Current.MainWindow = mainWindow;
                    mainWindow.Show();
                    Close();
                }
                else
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    $"Unable to save settings.{Environment.NewLine}{Environment.NewLine}{exception.Message}",
                    "Save Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including after Close, so a failed save can be retried.
                _isSaving = false;
                primaryActionButton.IsEnabled = true;
            }
        }
    }
}
