/*
 * Collects a new password twice, each through a masked PasswordBox paired with a plain TextBox
 * that an eye icon swaps in and out. On save it reads whichever control of each pair is showing,
 * trims both values and requires them to be non-empty and equal. It then encrypts the password
 * with passHelper and hands it to Services.DeviceDbService.ChangePasswordWithPolicy. Success
 * closes the window with DialogResult true; any failure shows its message in ErrorText and keeps
 * the window open.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace RenraTo.RegisterLogin
{
    public partial class ChangePassword : Window
    {
        /// <summary>
        /// Each flag says which control of its pair is on screen. The toggle handlers copy text
        /// across only when switching, so later typing lives only in the shown control, which is
        /// why the save handler chooses by these flags.
        /// </summary>
        private bool isConfirmPasswordVisible = false;
        private bool isPasswordVisible = false;
        public ChangePassword()
        {
            InitializeComponent();
        }

        private void btnSaveAndContinue_Click(object sender, RoutedEventArgs e)
        {
         
            // Trim drops leading and trailing whitespace, so "  abc " is saved as "abc", and an
            // all-space entry becomes empty and is rejected by the check below.
            string pass = (isPasswordVisible ? txtPasswordVisible.Text : txtPassword.Password).Trim();
            string confirm = (isConfirmPasswordVisible ? ConfirmtxtPasswordVisible.Text : ConfirmtxtPassword.Password).Trim();

            ErrorText.Visibility = Visibility.Collapsed;


            if (string.IsNullOrEmpty(pass) || string.IsNullOrEmpty(confirm))
            {
                ErrorText.Text = "Please enter both Password and Confirm Password.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            if (pass != confirm)
            {
                ErrorText.Text = "Password and Confirm Password do not match.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            string encrypted = passHelper.AesEncrypt(pass);

            // The call returns a success flag and a message, and on failure the message is shown
            // unchanged. The first argument is passed as the literal 1.
            var (pwdOk, pwdMsg) = Services.DeviceDbService.ChangePasswordWithPolicy(1, encrypted);
            if (!pwdOk)
            {
                ErrorText.Text = pwdMsg;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Setting DialogResult requires the window to have been opened with ShowDialog, which
            // then returns true. Closing through CloseButton leaves it unset.
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ConfirmPasswordEyeIcon_Click(object sender, RoutedEventArgs e)
        {
            // The flag is flipped first, so the branch below handles the new mode. Showing copies
            // the masked text into the TextBox and puts the caret at its end; hiding copies the
            // text back so edits made while visible are kept.
            isConfirmPasswordVisible = !isConfirmPasswordVisible;

            if (isConfirmPasswordVisible)
            {
                ConfirmtxtPasswordVisible.Text = ConfirmtxtPassword.Password;
                ConfirmtxtPasswordVisible.Visibility = Visibility.Visible;
                ConfirmtxtPassword.Visibility = Visibility.Collapsed;
                ConfirmPasswordEyeOpen.Visibility = Visibility.Collapsed;
                ConfirmPasswordEyeClosed.Visibility = Visibility.Visible;
                ConfirmtxtPasswordVisible.Focus();
                ConfirmtxtPasswordVisible.CaretIndex = ConfirmtxtPasswordVisible.Text.Length;
            }
            else
            {
                ConfirmtxtPassword.Password = ConfirmtxtPasswordVisible.Text;
                ConfirmtxtPassword.Visibility = Visibility.Visible;
                ConfirmtxtPasswordVisible.Visibility = Visibility.Collapsed;
                ConfirmPasswordEyeOpen.Visibility = Visibility.Visible;
                ConfirmPasswordEyeClosed.Visibility = Visibility.Collapsed;
                ConfirmtxtPassword.Focus();
            }
        }

        private void PasswordEyeIcon_Click(object sender, RoutedEventArgs e)
        {
    
            isPasswordVisible = !isPasswordVisible;

            if (isPasswordVisible)
            {
                txtPasswordVisible.Text = txtPassword.Password;
                txtPasswordVisible.Visibility = Visibility.Visible;
                txtPassword.Visibility = Visibility.Collapsed;
                PasswordEyeOpen.Visibility = Visibility.Collapsed;
                PasswordEyeClosed.Visibility = Visibility.Visible;
                txtPasswordVisible.Focus();
                txtPasswordVisible.CaretIndex = txtPasswordVisible.Text.Length;
            }
            else
            {
                txtPassword.Password = txtPasswordVisible.Text;
                txtPassword.Visibility = Visibility.Visible;
                txtPasswordVisible.Visibility = Visibility.Collapsed;
                PasswordEyeOpen.Visibility = Visibility.Visible;
                PasswordEyeClosed.Visibility = Visibility.Collapsed;
                txtPassword.Focus();
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the state check.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }


        public static class passHelper
        {
            // Must NOT change between app runs,
            // otherwise previously stored encrypted values become unreadable.
            private static readonly byte[] _key = Encoding.UTF8.GetBytes("PLACEHOLDER-KEY!");
            /// <summary>
            /// Aes.Key accepts only 16, 24 or 32 bytes and Aes.IV only 16, so these strings must
            /// encode to those lengths. AesDecrypt can only read values written with the same pair.
            /// </summary>
            private static readonly byte[] _iv = Encoding.UTF8.GetBytes("PLACEHOLDER-IV!!");

            public static string AesEncrypt(string input)
            {
                using var aes = Aes.Create();
                aes.Key = _key;
                aes.IV = _iv;

                var encryptor = aes.CreateEncryptor();
                var data = Encoding.UTF8.GetBytes(input);

                // TransformFinalBlock pads and encrypts the whole input in one call. With the
                // default CBC mode and PKCS7 padding, a 5-byte input gives one 16-byte block,
                // which Base64 writes as 24 characters, and a 16-byte input gives two blocks.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }

            public static string AesDecrypt(string cipher)
            {
                using var aes = Aes.Create();
                aes.Key = _key;
                aes.IV = _iv;

                var decryptor = aes.CreateDecryptor();
                // This throws FormatException if cipher is not valid Base64. A different key or
                // IV, or altered text, usually fails the padding check in TransformFinalBlock with
                // a CryptographicException.
                var bytes = Convert.FromBase64String(cipher);
                var result = decryptor.TransformFinalBlock(bytes, 0, bytes.Length);

                return Encoding.UTF8.GetString(result);
            }
        }
    }
}
