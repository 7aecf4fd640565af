/*
 * Drives the scanning screen. The user picks a disc format with F10, F11 or F12 and enters a UPC.
 * A scan looks the movie up through MovieApiClient, records the search, checks the collection for
 * a duplicate, may ask whether to add one anyway, adds the collection entry, and then logs the
 * attempt. Two pieces of shared state govern the flow: _isScanning blocks a second scan and the
 * settings dialog while one runs, and _duplicateDecisionSource switches the function keys from
 * format selection to answering the yes/no duplicate question that pauses the scan.
 */
using MovieDatabase.Models;
using MovieDatabase.Services;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MovieDatabase
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Format chosen for the next scan; None means nothing is picked yet, and StartScanAsync
        /// refuses to scan in that state.
        /// </summary>
        private enum MovieType
        {
            None,
            Dvd,
            BluRay,
            UltraHd4K
        }

        private const string MovieTypeHelpText =
            "F10: DVD\nF11: Blu-Ray\nF12: 4K UHD\nPress a key to select.";
        private const string DuplicateHelpText = "F10: Yes\nF11: No";

        /// <summary>
        /// Not readonly because a saved settings dialog replaces it; each scan reads it when it
        /// starts.
        /// </summary>
        private AppSettings _settings;
        private readonly MovieApiClient _movieApiClient = new MovieApiClient();
        private readonly SearchRepository _searchRepository = new SearchRepository();
        private bool _isScanning;
        private MovieType _selectedMovieType = MovieType.None;
        /// <summary>
        /// Non-null only while a scan is paused on the duplicate question; the key handler
        /// completes it with true for F10 (add) or false for F11 (skip).
        /// </summary>
        private TaskCompletionSource<bool>? _duplicateDecisionSource;

        /// <summary>
        /// Falls back to a default AppSettings when SettingsService.Load returns null, so the
        /// status line then asks for configuration.
        /// </summary>
        public MainWindow() : this(SettingsService.Load() ?? new AppSettings())
        {
        }

        public MainWindow(AppSettings settings)
        {
            InitializeComponent();

            _settings = settings.Clone();
            Loaded += MainWindow_Loaded;
            UpdateSelectionDisplay();
            SetStatus(_settings.HasRequiredValues ? "Status: Ready." : "Status: Configure settings.");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            FocusUpcTextBox();
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            await StartScanAsync();
        }

        /// <summary>
        /// Enter in the UPC box starts a scan, and the key is marked handled so it goes no further.
        /// </summary>
        private async void UpcTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            await StartScanAsync();
        }

        /// <summary>
        /// A preview (tunneling) handler, so function keys are seen at window level before the
        /// focused control gets them. While a duplicate answer is pending, only F10 and F11 are
        /// consumed and other keys pass through. While a scan runs without a question, format keys
        /// are ignored so the format cannot change mid-scan.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key pressedKey = ResolvePressedKey(e);

            if (_duplicateDecisionSource is not null)
            {
                if (pressedKey == Key.F10)
                {
                    CompleteDuplicateDecision(true);
                    e.Handled = true;
                    return;
                }

                if (pressedKey == Key.F11)
                {
                    CompleteDuplicateDecision(false);
                    e.Handled = true;
                }

                return;
            }

            if (_isScanning)
            {
                return;
            }

            switch (pressedKey)
            {
                case Key.F10:
                    SelectMovieType(MovieType.Dvd, "F10", "DVD");
                    e.Handled = true;
                    break;
                case Key.F11:
                    SelectMovieType(MovieType.BluRay, "F11", "Blu-Ray");
                    e.Handled = true;
                    break;
                case Key.F12:
                    SelectMovieType(MovieType.UltraHd4K, "F12", "4K UHD");
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Ignored during a scan. Setup opens with the current settings, and only a DialogResult of
        /// true adopts the saved ones; a cancelled dialog leaves _settings unchanged.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning)
            {
                return;
            }

            var settingsWindow = new Setup(isFirstRun: false, _settings)
            {
                Owner = this
            };

            if (settingsWindow.ShowDialog() == true)
            {
                // Setup's constructor always assigns SavedSettings, so the null-forgiving operator
                // holds here.
                _settings = settingsWindow.SavedSettings!.Clone();
                SetStatus("Status: Settings saved.");
                FocusUpcTextBox();
            }
        }

        /// <summary>
        /// Checks run in order. A running scan or a pending duplicate question silently ignores the
        /// request. A missing format, a blank UPC and incomplete settings each set a status and
        /// stop before any network or database work.
        /// </summary>
        private async Task StartScanAsync()
        {
            if (_isScanning)
            {
                return;
            }

            if (_duplicateDecisionSource is not null)
            {
                return;
            }

            if (_selectedMovieType == MovieType.None)
            {
                SetStatus("Status: Select movie type.");
                FocusUpcTextBox();
                return;
            }

            string upc = upcTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(upc))
            {
                SetStatus("Status: Enter UPC.");
                FocusUpcTextBox();
                return;
            }

            if (!_settings.HasRequiredValues)
            {
                SetStatus("Status: Configure settings.");
                FocusUpcTextBox();
                return;
            }

            // Outcome flags read by the finally block. finalStatus starts as a generic failure, is
            // overwritten by the lookup's own message, then by more specific save failures.
            bool shouldLog = false;
            bool wasSuccessful = false;
            bool clearUpc = false;
            string finalStatus = "Status: Lookup failed.";
            MovieLookupResponse? movie = null;
            string movieType = GetMovieTypeValue(_selectedMovieType);

            try
            {
                _isScanning = true;
                SetControlsEnabled(false);
                // Set inside the try so that, whatever path the scan takes from here, the finally
                // block writes a log row.
                shouldLog = true;
                SetStatus("Status: Looking up movie.");

                var lookupResult = await _movieApiClient.LookupMovieAsync(_settings, upc);
                movie = lookupResult.Movie;
                finalStatus = lookupResult.StatusMessage;

                // Only a successful lookup that returned a movie goes on to the database;
                // otherwise finalStatus keeps the lookup's message, such as a not-found text.
                if (lookupResult.Success && lookupResult.Movie is not null)
                {
                    SetStatus("Status: Saving search.");
                    var searchInsertResult = await _searchRepository.InsertSearchAsync(
                        _settings.SqlConnectionString,
                        lookupResult.Movie,
                        movieType);

                    if (!searchInsertResult.Success)
                    {
                        finalStatus = "Status: Save failed.";
                    }
                    else
                    {
                        // The duplicate check follows the search insert, so declining a duplicate
                        // still leaves the search recorded.
                        var collectionContainsResult = await _searchRepository.CollectionContainsAsync(
                            _settings.SqlConnectionString,
                            lookupResult.Movie,
                            movieType);

                        if (!collectionContainsResult.Success)
                        {
                            finalStatus = "Status: Save failed.";
                        }
                        else
                        {
                            bool shouldInsertCollectionItem = true;

                            if (collectionContainsResult.Exists)
                            {
                                SetStatus("Status: Duplicate found.");
                                // Suspends the scan until F10 or F11 is pressed; controls stay
                                // disabled and _isScanning stays true meanwhile.
                                shouldInsertCollectionItem = await PromptForDuplicateAsync();
                            }

                            // Declining counts as success: the UPC is cleared and the log row
                            // marks success, while finalStatus still shows the lookup's found
                            // message. The return still runs the finally block.
                            if (!shouldInsertCollectionItem)
                            {
                                wasSuccessful = true;
                                clearUpc = true;
                                return;
                            }

                            SetStatus("Status: Saving collection.");
                            var collectionInsertResult = await _searchRepository.InsertCollectionAsync(
                                _settings.SqlConnectionString,
                                lookupResult.Movie,
                                movieType);

                            if (!collectionInsertResult.Success)
                            {
                                finalStatus = "Status: Save failed.";
                            }
                            else
                            {
                                wasSuccessful = true;
                                clearUpc = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                // The log write happens before the UI is unlocked, and a failed write replaces any
                // earlier status with "Log failed", even after a successful save.
                if (shouldLog)
                {
                    var logResult = await _searchRepository.InsertLogAsync(
                        _settings.SqlConnectionString,
                        upc,
                        wasSuccessful,
                        movie);

                    if (!logResult.Success)
                    {
                        finalStatus = "Status: Log failed.";
                    }
                }

                _isScanning = false;
                SetControlsEnabled(true);
                // Restores the format labels, which the duplicate prompt may have replaced.
                UpdateSelectionDisplay();

                // The UPC is kept after a failure so the user can retry by pressing Enter again.
                if (clearUpc)
                {
                    upcTextBox.Clear();
                }

                SetStatus(finalStatus);
                FocusUpcTextBox();
            }
        }

        /// <summary>
        /// The format stays selected across scans; only another function key changes it.
        /// </summary>
        private void SelectMovieType(MovieType movieType, string hotKey, string label)
        {
            _selectedMovieType = movieType;
            UpdateSelectionDisplay();
            FocusUpcTextBox();
        }

        /// <summary>
        /// A pending duplicate question takes priority over the format text on the same two labels.
        /// </summary>
        private void UpdateSelectionDisplay()
        {
            if (_duplicateDecisionSource is not null)
            {
                movieTypeLabel.Content = "Create duplicate in collection?";
                selectionHelpLabel.Content = DuplicateHelpText;
                return;
            }

            movieTypeLabel.Content = _selectedMovieType switch
            {
                MovieType.Dvd => "Type: DVD selected!",
                MovieType.BluRay => "Type: Blu-Ray selected!",
                MovieType.UltraHd4K => "Type: 4K UHD selected!",
                _ => "Type: Select with F10/F11/F12."
            };

            selectionHelpLabel.Content = MovieTypeHelpText;
        }

        private void SetControlsEnabled(bool isEnabled)
        {
            scanButton.IsEnabled = isEnabled;
            settingsButton.IsEnabled = isEnabled;
            upcTextBox.IsEnabled = isEnabled;
        }

        /// <summary>
        /// SelectAll lets the next typed or scanned UPC replace any text left in the box.
        /// </summary>
        private void FocusUpcTextBox()
        {
            upcTextBox.Focus();
            upcTextBox.SelectAll();
        }

        private void SetStatus(string message)
        {
            statusLabel.Content = message;
        }

        /// <summary>
        /// RunContinuationsAsynchronously makes the rest of StartScanAsync run as queued work
        /// rather than inline inside the TrySetResult call from the key handler. The window is
        /// activated and given keyboard focus because the text box is disabled during the scan and
        /// F10/F11 must reach MainWindow_PreviewKeyDown.
        /// </summary>
        private Task<bool> PromptForDuplicateAsync()
        {
            _duplicateDecisionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            UpdateSelectionDisplay();
            Activate();
            Focus();
            Keyboard.Focus(this);
            return _duplicateDecisionSource.Task;
        }

        /// <summary>
        /// The field is cleared before the task completes, so the resumed scan and
        /// UpdateSelectionDisplay already see no pending question, and a repeated key press finds
        /// nothing to complete.
        /// </summary>
        private void CompleteDuplicateDecision(bool shouldInsertDuplicate)
        {
            var duplicateDecisionSource = _duplicateDecisionSource;
            _duplicateDecisionSource = null;
            duplicateDecisionSource?.TrySetResult(shouldInsertDuplicate);
            UpdateSelectionDisplay();
        }

        /// <summary>
        /// Text stored with the search and collection rows. None maps to an empty string, which
        /// StartScanAsync never passes because it rejects None first.
        /// </summary>
        private static string GetMovieTypeValue(MovieType movieType)
        {
            return movieType switch
            {
                MovieType.Dvd => "DVD",
                MovieType.BluRay => "Blu-Ray",
                MovieType.UltraHd4K => "4K UHD",
                _ => string.Empty
            };
        }

        /// <summary>
        /// WPF reports F10 and Alt combinations as Key.System with the real key in SystemKey;
        /// without this, F10 would never match.
        /// </summary>
        private static Key ResolvePressedKey(KeyEventArgs e)
        {
            return e.Key == Key.System ? e.SystemKey : e.Key;
        }
    }
}
