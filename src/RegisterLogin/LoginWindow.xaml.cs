/*
 * Signs a user in against registration rows read and written through DeviceDbService. On load it
 * decides from all stored rows whether to offer the AutoLogin checkbox, and may prefill saved
 * credentials. On the login click the input passes a fixed sequence: device match, lockout,
 * password, two-way device gate, auto-login flag, password expiry, then the dashboard opens.
 * Failed attempts and lock times are written back to the row, so lockouts survive restarts. A
 * masked PasswordBox and a plain TextBox hold the same password, and isPasswordVisible decides
 * which of the two is the source of the text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using RenraTo;
using RenraTo.Models;
using RenraTo.Services;
using System.Security.Cryptography;

namespace RenraTo.RegisterLogin
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Holds the value given to the overloaded constructor; stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private readonly bool? _forceShowAutoLogin;


        /// <summary>
        /// The row chosen on load for prefilling; reset to null on each load, and left null when
        /// the checkbox is hidden or no blank-security or Layer1 row exists.
        /// </summary>
        private RegistrationRow? _autoFillUser = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();
            // Row lookup and prefill run in the Loaded handler, after the whole constructor chain,
            // including the overload's assignment, has finished.
            Loaded += LoginWindow_Loaded;

            // Makes both placeholders match the still-empty fields before anything is prefilled.
            UpdateUsernamePlaceholder();
            UpdatePasswordPlaceholder();
        }

        /// <summary>
        /// Constructor taking the requested AutoLogin checkbox visibility.
        /// </summary>
        public LoginWindow(bool showAutoLoginCheckbox) : this()
        {
            // Runs after the parameterless constructor, so InitializeComponent and the Loaded
            // subscription are already in place.
            _forceShowAutoLogin = showAutoLoginCheckbox;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The checks run in priority order: no rows, any Two Way Authentication row, or any
            // Layer2 row each leave the checkbox collapsed and unchecked and the fields blank;
            // only when none apply is it shown. Any exception also leaves it collapsed.
            try
            {
                // Defaults
                chkAutoLogin.Visibility = Visibility.Collapsed;
                chkAutoLogin.IsChecked = false;
                _autoFillUser = null;

                // Load all registration records
                var allRows = DeviceDbService.GetAllRegistrations(); ;
                // A null or empty table returns with the defaults above, so a first run shows a
                // plain blank login.
                if (allRows == null || allRows.Count == 0)
                    return;

                // 1) If any row includes Two Way Authentication -> hide checkbox completely
                var twoWay = allRows.Any(r => !string.IsNullOrWhiteSpace(r.Security) &&
                                              r.Security.StartsWith("Two Way Authentication", System.StringComparison.OrdinalIgnoreCase));

                     // The test spans every row, not only the account that will sign in, so one
                     // two-way account hides the option for everybody.
                     if (twoWay)
                    {
                       chkAutoLogin.Visibility = Visibility.Collapsed;            
                        return; // Requirement: if any 2-Way user exists -> do not show/check AutoLogin
                    }

                // 2) If any row is Layer2 -> hide checkbox completely
                var anyLayer2 = allRows.Any(r => !string.IsNullOrWhiteSpace(r.Security) &&
                                                 r.Security.Equals("Layer2", System.StringComparison.OrdinalIgnoreCase));
                if (anyLayer2)
                {
                    chkAutoLogin.Visibility = Visibility.Collapsed;
                    return;
                }

                // 3) Layer1-only / no special security:
                chkAutoLogin.Visibility = Visibility.Visible;
                chkAutoLogin.IsChecked = false; // default unchecked

                // Takes the first row whose Security is blank or exactly Layer1, ignoring case;
                // any other label is skipped.
                _autoFillUser = allRows.FirstOrDefault(r =>
                    string.IsNullOrWhiteSpace(r.Security) ||
                    r.Security.Equals("Layer1", System.StringComparison.OrdinalIgnoreCase));

                if (_autoFillUser == null)
                {
                    // no Layer1 user; allow empty login + checkbox
                    MessageBox.Show("No saved user found.");
                    chkAutoLogin.IsChecked = false;
                    return;
                }

                // If AutoLogin was previously enabled for this Layer-1 user:
                // Prefill username + password and start checked. User can still uncheck.
                if (_autoFillUser.AutoLogin)
                {
                    // Email wins over Username when both are set; an empty string is used if
                    // neither is.
                    txtUsername.Text = _autoFillUser.Email ?? _autoFillUser.Username ?? "";

                    if (!string.IsNullOrWhiteSpace(_autoFillUser.Password))
                    {
                        // The stored password is in the form produced by
                        // ChangePassword.passHelper.AesEncrypt, so it is decrypted to fill the
                        // box; setting Password raises PasswordChanged, which also refreshes the
                        // password placeholder.
                        txtPassword.Password = ChangePassword.passHelper.AesDecrypt(_autoFillUser.Password);
                    }

                    chkAutoLogin.IsChecked = true;
                }
                else
                {
                    // Not an auto-login Layer-1: show blank with checkbox (unchecked)
                    txtUsername.Text = "";
                    txtPassword.Password = "";
                    chkAutoLogin.IsChecked = false;
                }
                // The username text was set in code without a focus change, so its placeholder is
                // refreshed by hand here.
                UpdateUsernamePlaceholder();
            }
            catch
            {
                // fail silently – keep blank login
                chkAutoLogin.Visibility = Visibility.Collapsed;
            }
        }

        private void btnLoginAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // The username is trimmed, but the password is taken exactly as typed, surrounding
                // spaces included.
                string loginInput = txtUsername.Text?.Trim() ?? string.Empty;
                string password = txtPassword.Password ?? string.Empty;

                // Read once at the start, so the tick as it stood at click time is what gets
                // stored later.
                bool autoLoginChecked = chkAutoLogin.IsChecked == true;

                if (string.IsNullOrWhiteSpace(loginInput))
                {
                    MessageBox.Show("Please enter your username or email.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtUsername.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    MessageBox.Show("Please enter your password.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtPassword.Focus();
                    return;
                }

                // The device identifier from UniqIdService is compared with the row's Remarks
                // before anything else is checked, and again for two-way users after the password
                // has matched.
                string generatedId = App.HostApp.Services.GetRequiredService<UniqIdService>().GetUniqueId();

                // FindUserByLogin receives the trimmed input, which may be either an email or a
                // username.
                var user = DeviceDbService.FindUserByLogin(loginInput);

                if (user == null)
                {
                    MessageBox.Show("No user found with this username or email.", "Login Failed",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Ordinal, case-sensitive comparison; a null Remarks is treated as empty text.
                if (!string.Equals(user.Remarks ?? string.Empty, generatedId, StringComparison.Ordinal)) //user.DeviceId
                {
                    MessageBox.Show("Data Base Not Connected With this system..", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Persist "auto-login" preference for both layer1 and layer2 users.
                if (!autoLoginChecked)
                {
                    // clear any previous auto-login flags
                    DeviceDbService.UpdateRegistrationAutoLogin(user.Id, autoLoginChecked);

                }
                else
                {
                    // A tick is stored only after the password is checked below; until then the
                    // account keeps its flag.
                    DeviceDbService.UpdateRegistrationAutoLogin(user.Id, user.AutoLogin);
                }

                // === Lockout check (persist on failed attempts) ===
                var now = DateTime.Now;

                // Parse existing LockDatetime (ISO-8601 string) from DB
                DateTime? lockUntil = null;
                // LockDatetime holds the moment the lock began, not when it ends; a blank or
                // unparsable value is treated as no lock.
                if (!string.IsNullOrWhiteSpace(user.LockDatetime) &&
                    DateTime.TryParse(user.LockDatetime, out var parsedLock))
                {
                    lockUntil = parsedLock;
                }

                // The duration follows the current LockCount, which was already raised when the
                // lock was set. Example: the first lock moves LockCount from 0 to 1, so a lock set
                // at 10:00 lasts 15 minutes and login reopens at 10:15; a third lock (count 3)
                // waits 120 minutes.
                int durationMinutes = GetLockDurationMinutes(user.LockCount);

                // Still locked?
                if (lockUntil.HasValue && now < lockUntil.Value.AddMinutes(durationMinutes))
                {
                    // Returns before the password is checked, so attempts during a lock neither
                    // count as failures nor extend it.
                    MessageBox.Show(
                        $"Account is locked. Try again at {lockUntil.Value.AddMinutes(durationMinutes):HH:mm}.",
                        "Account Locked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Lock expired → reset invalid attempts (but keep LockCount)
                if (lockUntil.HasValue && now >= lockUntil.Value.AddMinutes(durationMinutes))
                {
                    // Only the attempt count and the lock time are cleared; LockCount is kept, so
                    // the next lock is longer.
                    user.InvalidAttempts = 0;
                    user.LockDatetime = null;

                    DeviceDbService.UpdateRegistrationLock(
                        user.Id,
                        user.LockDatetime,
                        user.LockCount,
                        user.InvalidAttempts);
                }


                string stored = user.Password ?? "";
                string inputPassword = password ?? "";

                // The stored value is never decrypted here: the typed password is encrypted with
                // the same helper and the two results are compared ignoring case, which requires
                // AesEncrypt to give the same output for the same input.
                string encryptedInput = ChangePassword.passHelper.AesEncrypt(inputPassword);

                // Compare the encrypted input with the stored password
                bool ok = string.Equals(stored, encryptedInput, StringComparison.OrdinalIgnoreCase);


                if (!ok)
                {
                    // wrong password
                    user.InvalidAttempts++;

                    // The fifth consecutive failure locks the account: LockDatetime becomes now in
                    // round-trip format, attempts restart at 0, and the raised LockCount selects
                    // the duration.
                    if (user.InvalidAttempts >= 5)
                    {
                        // lock with specific duration
                        user.LockCount++;
                        user.LockDatetime = now.ToString("o");
                        user.InvalidAttempts = 0;   // reset for next window

                        DeviceDbService.UpdateRegistrationLock(
                            user.Id,
                            user.LockDatetime,
                            user.LockCount,
                            user.InvalidAttempts);

                        // Computed after the increment, so the message matches the lock just
                        // stored; for example the second lock (LockCount 2) reports 60 minutes.
                        int newDuration = GetLockDurationMinutes(user.LockCount);

                        MessageBox.Show(
                            $"Too many failed attempts. Account locked for {newDuration} minutes.",
                            "Account Locked",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // Below five, the raised count is saved with the unchanged lock fields so it
                    // survives restarts. Example: a third wrong password leaves InvalidAttempts at
                    // 3 and the message reports 2 attempts left.
                    DeviceDbService.UpdateRegistrationLock(
                        user.Id,
                        user.LockDatetime,
                        user.LockCount,
                        user.InvalidAttempts);

                    MessageBox.Show(
                        $"Invalid password. {5 - user.InvalidAttempts} attempts left.",
                        "Login Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Success → clear invalid attempts and lock time
                user.InvalidAttempts = 0;
                user.LockDatetime = null;
                // Written on every correct password, so a partial count left by earlier failures
                // is cleared even when no lock was ever set.
                DeviceDbService.UpdateRegistrationLock(
                    user.Id,
                    user.LockDatetime,
                    user.LockCount,
                    user.InvalidAttempts);


                // --- 2-WAY gate BEFORE any login result / password-expiry ---
                bool isTwoWay2 = !string.IsNullOrWhiteSpace(user.Security) &&
                                 user.Security.StartsWith("Two Way Authentication", StringComparison.OrdinalIgnoreCase);

                // If Remarks != deviceId -> do NOT login
                if (isTwoWay2)
                {
                    // The same device test used before the lockout check, applied once more to
                    // two-way accounts now that the password has matched.
                    if (!string.Equals(user.Remarks ?? string.Empty, generatedId, StringComparison.Ordinal))//user.DeviceId
                    {
                        MessageBox.Show("Database not connected with this system.", "Login Failed",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }                  
                }


                // Only a visible checkbox stores the user's tick, and only after a correct
                // password; two-way users and sessions with the checkbox hidden have auto-login
                // switched off.
                if (!isTwoWay2 && chkAutoLogin.Visibility == Visibility.Visible)
                {
                    // Only respect this checkbox if it is visible (Layer1-only, no single-user Layer2)
                    DeviceDbService.UpdateRegistrationAutoLogin(user.Id, autoLoginChecked);
                }
                else
                {
                    // Otherwise: turn auto-login off in the DB
                    DeviceDbService.UpdateRegistrationAutoLogin(user.Id, false);
                }

                // Expiry is checked only for users who are not two-way; closing the change dialog
                // returns to this window instead of opening the dashboard, so the user must sign
                // in again.
                if (!isTwoWay2 && IsPasswordExpired(user, out int daysLeft))
                {
                    MessageBox.Show("Your password has expired. Please set a new password.", "Security", MessageBoxButton.OK, MessageBoxImage.Warning);
                    var changePasswordWindow = new ChangePassword { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    changePasswordWindow.ShowDialog();

                    return; // block login until changed (recommended)
                }

                // Two-way users get a generic message; others are greeted by Username, falling
                // back to Email.
                MessageBox.Show(isTwoWay2 ? "Login successful!" :
                        ("Welcome, " + (user.Username ?? user.Email) + "!"),
                        "Login Successful", MessageBoxButton.OK, MessageBoxImage.Information);


                // The dashboard comes from the DI container and is made
                // Application.Current.MainWindow before this window closes, so the login window is
                // no longer the main window when it goes away.
                var dashboard = App.HostApp.Services.GetRequiredService<MainWindow>();
                Application.Current.MainWindow = dashboard;
                dashboard.Show();

                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error during login:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenRegistrationPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Registration opens without blocking and this window closes at once; if creating
                // it throws, the login window stays open and shows the error.
                new RegistrationWindow().Show();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open Registration Page:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            var forgotPasswordPopup = new ForgotPassword
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Modal: the login window is blocked until the dialog closes and stays open
            // afterwards.
            forgotPasswordPopup.ShowDialog();
        }

        private void Signup_Click(object sender, RoutedEventArgs e)
        {
            // Same steps as OpenRegistrationPage_Click but without the try/catch, so an exception
            // from RegistrationWindow leaves this handler.
            new RegistrationWindow().Show();
            Close();
        }

        // Map lock count → duration in minutes
        private static int GetLockDurationMinutes(int lockCount)
        {
            // Counts 0 and 1 both give 15 minutes; any count of 4 or more, and any negative count,
            // falls to the default of 1440 minutes (24 hours).
            switch (lockCount)
            {
                case 0: return 15;    // 1st lock
                case 1: return 15;    // 2nd lock
                case 2: return 60;    // 3rd lock
                case 3: return 120;   // 4th lock
                default: return 1440; // 5th+ lock = 24h
            }
        }


        /// <summary>
        /// Returns expiry days and a minimum length; Layer2 and an exact Two Way Authentication
        /// value get 60 days, while everything else, blank included, gets the Layer1 figure of 100
        /// days. This match is exact, unlike the StartsWith test used during login.
        /// </summary>
        private static (int ExpiryDays, int MinChars) GetPolicy(string? security)
        {
            if (!string.IsNullOrWhiteSpace(security) && security.Equals("Layer2", StringComparison.OrdinalIgnoreCase))
                return (60, 24);

            if (!string.IsNullOrWhiteSpace(security) && security.Equals("Two Way Authentication", StringComparison.OrdinalIgnoreCase))
                return (60, 24);

            return (100, 10); // Layer1
        }



        private static bool IsPasswordExpired(RegistrationRow user, out int daysLeft)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // the early ones.
            daysLeft = 0;

            (int expiryDays, _) = GetPolicy(user.Security);


            // A missing change date means the password never expires.
            if (string.IsNullOrWhiteSpace(user.PasswordChangedAt))
                return false;

          

                // Tries the round-trip "o" format first, keeping its UTC or offset kind, then a
                // culture-dependent parse; if both fail the password counts as not expired.
                if (!DateTime.TryParseExact(
                        user.PasswordChangedAt,
                        "o",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out var changedAt))
                {
                    if (!DateTime.TryParse(user.PasswordChangedAt, out changedAt))
                        return false;
                }

          
            var expiresAt = changedAt.AddDays(expiryDays);
            var now = DateTime.UtcNow; // must match PasswordChangedAt format

            // Example: a Layer1 password changed 99.5 days ago has 0.5 days left, so daysLeft is 1
            // and the method returns false; from 100 days on it returns true.
            daysLeft = (int)Math.Ceiling((expiresAt - now).TotalDays);

            return now >= expiresAt;
        }


        #region Placeholder & Password Visibility

        private void txtUsername_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder hides on focus whatever the content, and is recomputed from the text
            // on lost focus.
            txtUsernamePlaceholder.Visibility = Visibility.Collapsed;
        }

        private void txtUsername_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateUsernamePlaceholder();
        }

        private void UpdateUsernamePlaceholder()
        {
            txtUsernamePlaceholder.Visibility =
                string.IsNullOrEmpty(txtUsername.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            // Same rule as the username placeholder: hidden on focus, recomputed on lost focus.
            txtPasswordPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void txtPassword_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdatePasswordPlaceholder();
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Each control copies into the other only while it is the active one, so the change
            // event raised in the other control by that copy is ignored and the two never loop.
            if (!isPasswordVisible)
            {
                UpdatePasswordPlaceholder();
                txtPasswordVisible.Text = txtPassword.Password;
            }
        }

        private void txtPasswordVisible_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isPasswordVisible)
            {
                UpdatePasswordPlaceholder();
                txtPassword.Password = txtPasswordVisible.Text;
            }
        }

        private void UpdatePasswordPlaceholder()
        {
            // Reads whichever of the two controls is currently shown.
            string passwordText = isPasswordVisible ? txtPasswordVisible.Text : txtPassword.Password;
            txtPasswordPlaceholder.Visibility =
                string.IsNullOrEmpty(passwordText) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// True while the plain TextBox is shown; decides which control is the source of the
        /// password text.
        /// </summary>
        private bool isPasswordVisible = false;

        private void btnTogglePassword_Click(object sender, RoutedEventArgs e)
        {
            // Text is copied into the control about to be shown before the visibility swap, so
            // both hold the same password at the moment of switching.
            isPasswordVisible = !isPasswordVisible;

            if (isPasswordVisible)
            {
                // Show plain text
                txtPasswordVisible.Text = txtPassword.Password;
                txtPasswordVisible.Visibility = Visibility.Visible;
                txtPassword.Visibility = Visibility.Collapsed;

                iconEyeHidden.Visibility = Visibility.Collapsed;
                iconEyeVisible.Visibility = Visibility.Visible;

                txtPasswordVisible.Focus();
                // Puts the caret at the end so typing continues after the existing text.
                txtPasswordVisible.CaretIndex = txtPasswordVisible.Text.Length;
            }
            else
            {
                // Show masked text
                txtPassword.Password = txtPasswordVisible.Text;
                txtPassword.Visibility = Visibility.Visible;
                txtPasswordVisible.Visibility = Visibility.Collapsed;

                iconEyeHidden.Visibility = Visibility.Visible;
                iconEyeVisible.Visibility = Visibility.Collapsed;

                txtPassword.Focus();
            }

            UpdatePasswordPlaceholder();
        }

        #endregion

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove(); // Makes the window draggable
            }
        }
    }
}
