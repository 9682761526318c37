using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RenraTo.Models;
using RenraTo.Services;

namespace RenraTo.RegisterLogin
{
    /// <summary>
    /// Creates the account on first start (and from the login window's sign-up). The password is
    /// stored the way login compares it, and the account is bound to this machine through Remarks.
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        public RegistrationWindow()
        {
            InitializeComponent();
        }

        private void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            string username = txtUsername.Text.Trim();
            string email = txtEmail.Text.Trim();
            // Passwords are trimmed, so leading or trailing spaces are never stored. The confirm
            // field is compared only after the same trim.
            string pass = txtPassword.Password.Trim();
            string confirm = txtConfirmPassword.Password.Trim();

            // Any earlier message is hidden first, so each click shows only its own error.
            ErrorText.Visibility = Visibility.Collapsed;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) ||
                string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(confirm))
            {
                ShowError("Please fill in Username, Email, Password and Confirm Password.");
                return;
            }
            if (pass != confirm)
            {
                ShowError("Password and Confirm Password do not match.");
                return;
            }

            var row = new RegistrationRow
            {
                Username = username,
                Email = email,
                Password = ChangePassword.passHelper.AesEncrypt(pass),
                Security = (cmbSecurity.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Layer1",
                AutoLogin = chkAutoLogin.IsChecked == true,
                Remarks = App.HostApp.Services.GetRequiredService<UniqIdService>().GetUniqueId()
            };

            try
            {
                DeviceDbService.InsertRegistration(row);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT) // constraint: Email is UNIQUE
            {
                ShowError("An account with this email already exists.");
                return;
            }
            catch (Exception ex)
            {
                ShowError("Registration failed: " + ex.Message);
                return;
            }

            // The login window is shown before Close, so one window stays open throughout.
            new LoginWindow().Show();
            Close();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
