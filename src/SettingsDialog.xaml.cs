/*
 * Lets the user pick a download folder and a video file format, and saves both through
 * DeviceDbService. LoadSettings runs from the constructor and fills the fields and controls from
 * the first stored registration row. The browse button and the format box update the private
 * fields. Save writes those values with the channel-show flag "1", reports success, and closes the
 * dialog with DialogResult true after a short delay. Load and save errors are shown in message
 * boxes instead of being thrown.
 */
using RenraTo.Services;
using RenraTo.Models;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace RenraTo
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// These hold the current folder and format choices; LoadSettings replaces both defaults,
        /// and Save writes the folder as it stands.
        /// </summary>
        private string _selectedFolder = "";
        private string _selectedFormat = ".avi";

        public SettingsDialog()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description             = "Select Download Folder",
                UseDescriptionForTitle  = true
            };

            // With no folder chosen yet, browsing starts in the user's profile folder; if the
            // dialog is canceled, the previous choice stays.
            dialog.SelectedPath = string.IsNullOrWhiteSpace(_selectedFolder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : _selectedFolder;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _selectedFolder       = dialog.SelectedPath;
                FolderPathText.Text   = _selectedFolder;
                FolderPathText.Foreground = new SolidColorBrush(Color.FromRgb(0xE2, 0xEA, 0xF4));
            }
        }

        private void FormatComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (FormatComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem item)
                _selectedFormat = item.Tag?.ToString() ?? ".avi";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedFormatItem = FormatComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
                // The selected item's Tag wins over the stored field. For example, a stored format
                // that matched no item on load is replaced by the first item's tag when saving.
                var selectedVideoFormat = selectedFormatItem?.Tag?.ToString()
                                          ?? _selectedFormat
                                          ?? ".mp4";

                var folderToSave = _selectedFolder ?? "";

                DeviceDbService
                    .UpdateChannelShow(
                        "1",                // SysShowallchannel = "1"
                        folderToSave,       // playbackFilepath
                        selectedVideoFormat // videoFileFormat
                    );

                StatusDot.Visibility = Visibility.Visible;
                StatusText.Text = "Settings saved successfully!";
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.2)
                };
                // The tick stops the timer first so that it fires only once. It then sets
                // DialogResult to true, so a caller using ShowDialog sees that the save succeeded.
                timer.Tick += (s, ev) =>
                {
                    timer.Stop();
                    DialogResult = true;
                    Close();
                };
                // Closing the dialog first, or a second Save's tick closing it, stops this timer.
                Closed += (s, ev) => timer.Stop();
                timer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to save settings.\n\nError: " + ex.Message,
                    "Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void LoadSettings()
        {
            try
            {
                var rows     = DeviceDbService.GetAllRegistrations();
                // Only the first registration row is used; with no rows, the folder stays empty
                // and the format becomes .mp4.
                var firstRow = rows.FirstOrDefault();
                if (firstRow != null)
                {
                    if (!string.IsNullOrWhiteSpace(firstRow.PlayBacksystemPath))
                    {
                        _selectedFolder           = firstRow.PlayBacksystemPath;
                        FolderPathText.Text       = firstRow.PlayBacksystemPath;
                        FolderPathText.Foreground = new SolidColorBrush(Color.FromRgb(0xD6, 0xE8, 0xFF));
                    }
                    else
                    {
                        // An empty stored path falls back to the folder holding the running
                        // assembly.
                        var exeFolder         = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        _selectedFolder       = exeFolder;
                        FolderPathText.Text   = exeFolder;
                        FolderPathText.Foreground = new SolidColorBrush(Color.FromRgb(0xD6, 0xE8, 0xFF));
                    }

                    var format    = firstRow.VideoFileFormat ?? ".mp4";
                    _selectedFormat = format;

                    foreach (System.Windows.Controls.ComboBoxItem item in FormatComboBox.Items)
                    {
                        // Tags are matched by exact string comparison, so a stored format that
                        // differs only in case, or lacks the dot, selects nothing here.
                        if (item.Tag?.ToString() == format)
                        {
                            FormatComboBox.SelectedItem = item;
                            break;
                        }
                    }
                }
                else
                {
                    _selectedFormat = ".mp4";
                }

                // If nothing matched, or there were no rows, the first format item is selected so
                // that Save has an item to read.
                if (FormatComboBox.SelectedIndex < 0)
                    FormatComboBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to load settings.\n\nError: " + ex.Message,
                    "Load Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                // After a load failure, the fields keep whatever was set before the exception, and
                // the first format is still selected.
                FormatComboBox.SelectedIndex = 0;
            }
        }

        private void Header_Drag(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only called while the button is still pressed, which lets the header
            // move the window.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
            => Close();
    }
}
