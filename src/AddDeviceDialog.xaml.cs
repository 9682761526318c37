using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenraTo.Properties;
using RenraTo.Services;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RenraTo
{
    public partial class AddDeviceDialog : Window
    {
        private readonly ILoggingService _logger;
        public AddDeviceDialog(ILoggingService logger, UpgradeService upgrade)
        {
             _logger = logger;
            InitializeComponent();
            _upgrade = upgrade ?? throw new ArgumentNullException(nameof(upgrade));
        }

        public DeviceInfo AddedDevice { get; private set; }
        private bool _isPasswordVisible;
        private readonly UpgradeService _upgrade;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// e.Source equals the sender only when the backdrop itself is clicked, so clicks on the
        /// dialog's contents that bubble up here do not close it.
        /// </summary>
        private void Background_Click(object sender, MouseButtonEventArgs e)
        {
            if (e.Source == sender)
                Close();
        }

        /// <summary>
        /// Collects every missing-field error in one pass so they all show together. Format and
        /// connection checks run only once the required fields are present, and the dialog closes
        /// only after a successful save.
        /// </summary>
        async Task AddDeviceAsync()
        {
            bool hasErrors = false;
            NameErrorText.Visibility = Visibility.Collapsed;
            IpErrorText.Visibility = Visibility.Collapsed;
            UsernameErrorText.Visibility = Visibility.Collapsed;
            ProductErrorText.Visibility = Visibility.Collapsed;
            DeviceTypeErrorText.Visibility = Visibility.Collapsed;

            string name = NameTextBox.Text.Trim();
            string ip = IpTextBox.Text.Trim();
            // Every device gets this fixed port. It is part of the id for IP devices but not for
            // cloud ones.
            string port = "34567";
            string username = UsernameTextBox.Text.Trim();
            // The password is read from whichever box is showing.
            string password = _isPasswordVisible ? passwordTextBox.Text : PasswordBox.Password;
            // Index 0 of both combo boxes is the "nothing chosen" entry, so a real product starts
            // at 1.
            bool productSelected = ProductComboBox.SelectedIndex > 0;
            int selectedTypeIndex = DeviceTypeComboBox.SelectedIndex;

            if (selectedTypeIndex == 0)
            {
                DeviceTypeErrorText.Text = "Please select device type.";
                DeviceTypeErrorText.Visibility = Visibility.Visible;
                hasErrors = true;
            }

            string Product = ProductComboBox.SelectedItem.ToString();

            if (string.IsNullOrWhiteSpace(name))
            {
                NameErrorText.Text = "Device name is required.";
                NameErrorText.Visibility = Visibility.Visible;
                hasErrors = true;
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                UsernameErrorText.Text = "Username is required.";
                UsernameErrorText.Visibility = Visibility.Visible;
                hasErrors = true;
            }

            if (!productSelected)
            {
                ProductErrorText.Text = "Please select a product.";
                ProductErrorText.Visibility = Visibility.Visible;
                hasErrors = true;
            }

            // Type 1 means an IP address and 2 a cloud ID; the same IpTextBox holds either value.
            bool isIPAddress = (selectedTypeIndex == 1);
            bool isCloudDevice = (selectedTypeIndex == 2);

            if (isIPAddress)
            {
                if (string.IsNullOrWhiteSpace(ip))
                {
                    IpErrorText.Text = "IP address is required.";
                    IpErrorText.Visibility = Visibility.Visible;
                    hasErrors = true;
                }
            }
            else if (isCloudDevice)
            {
                if (string.IsNullOrWhiteSpace(ip))
                {
                    IpErrorText.Text = "Cloud ID is required.";
                    IpErrorText.Visibility = Visibility.Visible;
                    hasErrors = true;
                }
            }

            if (hasErrors)
                return;

            // Cloud IDs skip the format check and the connection test and are saved as typed.
            if (isIPAddress)
            {
                if (!System.Net.IPAddress.TryParse(ip, out _))
                {
                    IpErrorText.Text = "Invalid IP format.";
                    IpErrorText.Visibility = Visibility.Visible;
                    return;
                }
                var (salt, error) = await _upgrade.ConnectAndGetSaltAsync(ip,
                                                                              username,
                                                                              password);
                // An empty salt is taken as a failed connection or login, and the returned error
                // text is shown as-is under the address field.
                if (string.IsNullOrEmpty(salt))
                {
                    IpErrorText.Text = error;
                    IpErrorText.Visibility = Visibility.Visible;
                    return;
                }
            }

            string deviceId = isCloudDevice ? $"CLOUD:{ip}" : $"{ip}:{port}";

            try
            {
                var device = new DeviceInfo
                {
                    Name = name,
                    DeviceType = isCloudDevice ? "Cloud Id" : "Ip Address",
                    Ip = ip,
                    Port = port,
                    DeviceId = deviceId,
                    Username = username,
                    Password = password,
                    Product = Product,
                    SavedAt = DateTime.Now
                };

                var existingDevices = LoadDevices();
                var existingDevice = existingDevices.FirstOrDefault(d => d.DeviceId == deviceId);

                if (existingDevice != null)
                {
                    var result = MessageBox.Show(
                        $"Device {deviceId} already exists. Do you want to update it?",
                        "Device Exists",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        // The replacement is appended, so an updated device moves to the end of
                        // the stored list.
                        existingDevices.Remove(existingDevice);
                        existingDevices.Add(device);
                        SaveDevices(existingDevices);
                        AddedDevice = device;

                        MessageBox.Show(
                            $"{name} ({ip}) updated successfully!",
                            "Device Updated!",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        if (IsVisible) DialogResult = true; // skipped if the dialog was closed while the recorder answered
                        Close();
                    }
                    // Answering No saves nothing and keeps the dialog open with the entered
                    // values.
                    return;
                }

                existingDevices.Add(device);
                SaveDevices(existingDevices);
                AddedDevice = device;
                MessageBox.Show(
                    $"{name} ({ip}) added successfully!",
                    "Device Added!",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                if (IsVisible) DialogResult = true; // skipped if the dialog was closed while the recorder answered
                Close();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                _logger.LogError("Failed to save device:\n\n" + ex.Message);
                MessageBox.Show(
                    "Failed to save device:\n\n" + ex.Message,
                    "Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                LoadDevices();
            }
        }

        /// <summary>
        /// No data, the JSON literal null, or text that fails to deserialize all yield an empty
        /// list, so a following save replaces whatever was stored.
        /// </summary>
        List<DeviceInfo> LoadDevices()
        {
            try
            {
                var json = Settings.Default.DeviceData;
                if (string.IsNullOrWhiteSpace(json))
                    return new List<DeviceInfo>();

                return JsonSerializer.Deserialize<List<DeviceInfo>>(json) ?? new List<DeviceInfo>();
            }
            catch
            {
                return new List<DeviceInfo>();
            }
        }

        /// <summary>
        /// Rewrites the whole list each time; Save writes the settings out, otherwise the value
        /// lives only in memory.
        /// </summary>
        void SaveDevices(List<DeviceInfo> devices)
        {
            var json = JsonSerializer.Serialize(devices, new JsonSerializerOptions { WriteIndented = true });
            Settings.Default.DeviceData = json;
            Settings.Default.Save();
        }


        private async void AddDevice_Click(object sender, RoutedEventArgs e)
        {
            await AddDeviceAsync();
        }

        /// <summary>
        /// Checks only the visible box, since the hidden one may be stale until the next toggle.
        /// </summary>
        private void UpdatePlaceholder()
        {
            bool isEmpty = _isPasswordVisible
                ? string.IsNullOrEmpty(passwordTextBox.Text)
                : string.IsNullOrEmpty(PasswordBox.Password);

            placeholder.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        }

        private void toggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The value is copied into the box about to be shown, so both controls hold the same
            // password after every toggle.
            if (_isPasswordVisible)
            {
                // Hide password
                PasswordBox.Password = passwordTextBox.Text;
                passwordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                eyeOpen.Visibility = Visibility.Visible;
                eyeClosed.Visibility = Visibility.Collapsed;
                _isPasswordVisible = false;
            }
            else
            {
                // Show password
                passwordTextBox.Text = PasswordBox.Password;
                passwordTextBox.Visibility = Visibility.Visible;
                PasswordBox.Visibility = Visibility.Collapsed;
                eyeOpen.Visibility = Visibility.Collapsed;
                eyeClosed.Visibility = Visibility.Visible;
                _isPasswordVisible = true;
            }
            UpdatePlaceholder();
        }

        private void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UpdatePlaceholder();
        }

        private void passwordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlaceholder();
        }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
        private void Ipadd_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;
            // The candidate is the text as it would look after this input, so partial addresses
            // such as "192.168." must still pass.
            string newText = textBox.Text.Insert(textBox.SelectionStart, e.Text);

            // Regex: digits and dots only (max 15 characters total)
            if (!Regex.IsMatch(newText, @"^(\d{1,3}(\.\d{0,3}){0,3})?$"))
            {
                e.Handled = true;
                return;
            }

            // Each octet must be <= 255
            foreach (var part in newText.Split('.'))
            {
                // Empty pieces, such as after a trailing dot, fail TryParse and are skipped.
                // "10.300" is rejected because 300 > 255, while "10.30" is accepted.
                if (int.TryParse(part, out int value) && value > 255)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void Ipadd_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // WPF TextBox does not raise PreviewTextInput for the space key, so it has to be
            // caught here.
            if (e.Key == Key.Space)
                e.Handled = true; // Block spacebar entirely
        }
        private void DeviceTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before IpTextBox exists.
            if (IpTextBox == null) return;

            // Index 0 (no type chosen) also gets the IP restrictions, since only index 2 counts as
            // cloud.
            bool isCloud = DeviceTypeComboBox.SelectedIndex == 2;

            // Update tag
            IpTextBox.Tag = isCloud ? "Cloud ID" : "IP Address";

            // Clear text
            IpTextBox.Text = "";

            // 🔹 Remove ALL events first
            IpTextBox.PreviewTextInput -= Ipadd_PreviewTextInput;
            IpTextBox.PreviewKeyDown -= Ipadd_PreviewKeyDown;
            DataObject.RemovePastingHandler(IpTextBox, OnIpTextBoxPaste);

            // Removing every handler first keeps each one attached at most once however often the
            // type changes. Removing a handler that is not attached does nothing.
            if (isCloud)
            {
                // Cloud mode: no restrictions
                // Do nothing → TextBox behaves normal
            }
            else
            {
                // IP mode: add restrictions
                IpTextBox.PreviewTextInput += Ipadd_PreviewTextInput;
                IpTextBox.PreviewKeyDown += Ipadd_PreviewKeyDown;
                DataObject.AddPastingHandler(IpTextBox, OnIpTextBoxPaste);
            }

            // Hide errors
            DeviceTypeErrorText.Visibility = Visibility.Collapsed;
            IpErrorText.Visibility = Visibility.Collapsed;
        }

        private void OnIpTextBoxPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Typing restrictions also apply at index 0, but pasting is checked only at index 1.
            if (DeviceTypeComboBox.SelectedIndex != 1) return; // Only for IP mode

            // Non-text clipboard content is refused outright.
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var pastedText = e.DataObject.GetData(DataFormats.Text) as string ?? "";
            // The paste is checked as inserted at the caret, against the same pattern and octet
            // limit as typed input.
            var newText = IpTextBox.Text.Insert(IpTextBox.SelectionStart, pastedText);

            // Regex: digits and dots only (max 15 characters total)
            if (!Regex.IsMatch(newText, @"^(\d{1,3}(\.\d{0,3}){0,3})?$"))
            {
                // CancelCommand blocks the whole paste; nothing is partly inserted.
                e.CancelCommand();
                return;
            }

            // Each octet must be <= 255
            foreach (var part in newText.Split('.'))
            {
                if (int.TryParse(part, out int value) && value > 255)
                {
                    e.CancelCommand();
                    return;
                }
            }
        }
    }
}
