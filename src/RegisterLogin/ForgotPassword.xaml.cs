/*
 * Checks the code typed into txtOtp against the value DeviceManagertosetXCloud.GeneratePasswordV3
 * returns for today's date and 16. On a match it opens ChangePassword as a modal dialog over this
 * window and then closes itself; the window can be dragged by pressing on its grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenraTo.Services;

namespace RenraTo.RegisterLogin
{
    public partial class ForgotPassword : Window
    {
        public ForgotPassword()
        {
            InitializeComponent();
        }

        private void SendRequest_Click(object sender, RoutedEventArgs e)
        {
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSaveAndContinue_Click(object sender, RoutedEventArgs e)
        {
            // Only the date part is kept, so the expected code depends on today's local date
            // alone; the match is exact and case-sensitive, and a mismatch does nothing and shows
            // no message.
            DateTime myDate = DateTime.Now.Date;
            string OtpEntered = txtOtp.Text;

            string generatedOtp = DeviceManagertosetXCloud.GeneratePasswordV3(myDate, 16);
            if (generatedOtp == OtpEntered)
            {
                MessageBox.Show("done");

                var changePasswordWindow = new ChangePassword
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                changePasswordWindow.ShowDialog();

                // Runs only after ChangePassword has closed, because ShowDialog blocks until then.
                Close();

            }
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove(); // Makes the window draggable
            }
        }
    }
}
