/*
 * Runs a bug report window where the user enters a name, an email and a description, and may pick
 * one file. Submit validates the form, emails the report with the file attached, then appends a
 * feedback record built from the same values to the sheets service. Name and email are prefilled
 * from the stored registration with id 1. The chosen path is kept in a field until submit opens it
 * as a stream. The email and the record share that stream, and it is disposed only after both
 * calls finish. Results appear in an animated toast, and on success the window closes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using RenraTo.Models;
using RenraTo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WF = System.Windows.Forms;


namespace BriroLix
{
    /// <summary>
    /// Interaction logic for BugReport.xaml
    /// </summary>
    public partial class BugReport : Window
    {
        /// <summary>
        /// Full path of the chosen attachment. It is null until a file is picked, and submit skips
        /// attaching when it is blank or the file no longer exists.
        /// </summary>
        private string _attachmentPath = null;
        private readonly IEmailService _emailService;
        private readonly IGoogleSheetsService _sheets;
        private readonly ILoggingService _logger;

        public BugReport(IEmailService emailService,IGoogleSheetsService sheets)
        {
            _emailService = emailService;
            InitializeComponent();
            _sheets = sheets;
            // Resolved from the application host rather than injected, so it stays null when the
            // host is not built; every use goes through a null-conditional call.
            _logger = (ILoggingService)RenraTo.App.HostApp?.Services.GetService(typeof(ILoggingService));
            // The prefill runs after InitializeComponent because the text boxes exist only from
            // then on; when no registration with id 1 is found, the fields stay empty.
            var data = DeviceDbService.GetRegistrationById(1L);
            if (data != null)
            {
                TxtEmail.Text = data.Email;
                TxtName.Text = data.Username;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so this check keeps it from
            // throwing.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();
        private void Cancel_Click(object sender, RoutedEventArgs e) => this.Close();

        private void BtnChoose_Click(object sender, RoutedEventArgs e)
        {
            // The last filter pattern matches every file, so any file can be chosen despite the
            // listed image and log extensions.
            var dlg = new OpenFileDialog
            {
                Title = "Select a snapshot",
                Filter = "Images or Any|*.png;*.jpg;*.jpeg;*.bmp;*.txt;*.log;*.*",
                Multiselect = false
            };

            if (dlg.ShowDialog() == true)
            {
                _attachmentPath = dlg.FileName;
                // Only the file name is shown; the full path stays in the field for submit.
                TxtFileName.Text = System.IO.Path.GetFileName(_attachmentPath);
                TxtFileName.Foreground = (Brush)FindResource("Brush.TextPrimary");
            }
        }

        private bool ValidateForm(out string msg)
        {
            if (string.IsNullOrWhiteSpace(TxtName.Text)) { msg = "Name is required."; return false; }
            if (string.IsNullOrWhiteSpace(TxtEmail.Text)) { msg = "Email address is required."; return false; }
            if (!System.Text.RegularExpressions.Regex.IsMatch(TxtEmail.Text, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            { msg = "Please enter a valid email address."; return false; }
            if (string.IsNullOrWhiteSpace(TxtDesc.Text)) { msg = "Bug description is required."; return false; }

            msg = null;
            return true;
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateForm(out var err))
            {
                MessageBox.Show(err, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both services are checked before anything is sent, so a missing sheets service stops
            // the whole submit instead of leaving an emailed report with no record.
            if (_emailService is null)
            {
                MessageBox.Show("EmailService not provided to BugReport window.", "Config Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (_sheets is null) {
                MessageBox.Show("Sheets service not configured.", "Config Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Kept apart from the closing text because the record step below parses only these
            // lines back out.
            var baseBody =
                $"Name: {TxtName?.Text}\r\n" +
                $"Email: {TxtEmail?.Text}\r\n" + 
                $"Description:\r\n{TxtDesc?.Text}"  ;
            string closingText = "\r\n\r\n" +
            "Version : SMP V 1.0.0\r\n\r\n" +
            "Your bug report has been successfully submitted, and Our engineering team is reviewing the issue in detail and will provide an appropriate solution.\r\n\r\n" +
            " Any other kind of support needed from our end. please contact us at Contoso helpline +00 0000000000." +
            "\r\n\r\nWe’re grateful for your feedback—it helps us improve our service.\r\n" +

            "\r\nKind regards,\r\n" +
            "-Contoso R&D Team\r\n" ;
            var body = baseBody + closingText;

            // The subject is the reporter's name, and replies go to the address typed in the form.
            var request = new EmailRequest
            {
                To = new List<string> { "sales@vendor.example" },
                Cc = new List<string> { "support@vendor.example" },
                Subject = TxtName?.Text ?? "",
                Body = body,
                IsHtml = false,
                ReplyTo = TxtEmail?.Text
            };

            // Build IFormFile from selected file (optional)
            System.Collections.Generic.IList<Microsoft.AspNetCore.Http.IFormFile> files =
                new System.Collections.Generic.List<Microsoft.AspNetCore.Http.IFormFile>();
            // Declared outside the try so finally can dispose it after both the email and the
            // sheet append, which read the same FormFile objects.
            System.IO.FileStream fs = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(_attachmentPath) && System.IO.File.Exists(_attachmentPath))
                {
                    // If opening fails, the exception lands in the catch below and nothing is
                    // sent.
                    fs = new System.IO.FileStream(_attachmentPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    var file = new Microsoft.AspNetCore.Http.Internal.FormFile(
                        fs, 0, fs.Length, name: "Attachments", fileName: System.IO.Path.GetFileName(_attachmentPath))
                    {
                        Headers = new Microsoft.AspNetCore.Http.HeaderDictionary(),
                        ContentType = GetMimeFromExtension(_attachmentPath)
                    };
                    files.Add(file);
                }

                // Disabled only after the attachment is prepared. Finally re-enables it on every
                // path, including the early return after a failed send.
                this.SetBusy(true);

                var (ok, error) = await _emailService.SendWithFilesAsync(request, files);
                if (!ok)
                {
                    // The toast is awaited, so Submit stays disabled for about 3.5 seconds plus
                    // the fade before finally re-enables it.
                    await this.ShowToastAsync("Failed to send: " + error, success: false, durationMs: 3500);
                    return;
                }
                // Build feedback record from form values
                    var lines = baseBody.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string reporterName = "";
                    
                    string description = "";
                    

                    for (int i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i];

                        if (line.StartsWith("Name:", StringComparison.OrdinalIgnoreCase))
                        {
                            reporterName = line.Replace("Name:", "", StringComparison.OrdinalIgnoreCase).Trim();
                        }
                        else if (line.StartsWith("Description:", StringComparison.OrdinalIgnoreCase))
                        {
                            description = string.Join(" ", lines.Skip(i + 1).Where(l => !string.IsNullOrWhiteSpace(l))).Trim();
                            break;
                        }
                    }
                    

                // The id is FB- followed by the UTC time from year through milliseconds as 17
                // digits.
                var record = new FeedbackRecord{
                    TimeStemp = $"FB-{DateTime.UtcNow:yyyyMMddHHmmssfff}",
                    Customer_ID_Name = request.Subject,
                    Description = description,
                    Email = TxtEmail?.Text,
                    Software_version = "",
                    Version = "",
                    Attachments = files.ToList()

                };
                // The record carries the same FormFile list as the email, still backed by the open
                // stream.
                await _sheets.AppendAsync(record);

                await this.ShowToastAsync("Report submitted successfully.", success: true, durationMs: 5000);

                // A short pause after the toast, which itself lasts about 5.2 seconds with its
                // fade, before the window closes.
                await Task.Delay(1200);
                this.Close();
            }
            catch (Exception ex)
            {
                await this.ShowToastAsync("Unexpected error: " + ex.Message, success: false, durationMs: 5000);
                // Only the message text is logged, and only when a logger was resolved.
                _logger?.LogError("Unexpected error: " + ex.Message);

            }
            finally
            {
                fs?.Dispose();
                SetBusy(false);
            }
        }

        /// <summary>
        /// Matches on the lowercased extension, so .JPEG gives image/jpeg. A missing or unlisted
        /// extension, such as .log, falls back to application/octet-stream.
        /// </summary>
        private string GetMimeFromExtension(string path)
        {
            var ext = (System.IO.Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".pdf" => "application/pdf",
                ".txt" => "text/plain",
                ".csv" => "text/csv",
                ".zip" => "application/zip",
                _ => "application/octet-stream"
            };
        }

        
        /// <summary>
        /// Total time is durationMs plus the 180 ms fade-out, because the wait begins as soon as
        /// the 160 ms fade-in starts: 5000 gives about 5.18 seconds.
        /// </summary>
        private async Task ShowToastAsync(string message, bool success = true, int durationMs = 5000)
        {
            ToastText.Text = message;

            // Set icon and colours: check mark for success, warning triangle for error (swap geometry)
            if (success)
            {
                // check-mark
                ToastGlyph.Data = Geometry.Parse("M10.5,1 L12,2.5 L6,8.5 L3,5.5 L4.5,4 L6,5.5 Z");
                ToastGlyph.Fill = new SolidColorBrush(Color.FromRgb(124, 212, 255));
                ToastCard.BorderBrush = new SolidColorBrush(Color.FromRgb(60, 68, 86));
                ToastCard.Background = new SolidColorBrush(Color.FromRgb(37, 48, 65));
            }
            else
            {
                // warning triangle
                ToastGlyph.Data = Geometry.Parse("M8,1 L15,15 H1 Z");
                ToastGlyph.Fill = new SolidColorBrush(Color.FromRgb(255, 102, 102));
                ToastCard.BorderBrush = new SolidColorBrush(Color.FromRgb(90, 50, 50));
                ToastCard.Background = new SolidColorBrush(Color.FromRgb(50, 34, 34));
            }

            // Slide up a bit + fade in
            var tt = new TranslateTransform(0, -10);
            // The toast starts 10 units above its rest position and slides down to 0 while fading
            // in.
            ToastHost.RenderTransform = tt;

            ToastHost.Visibility = Visibility.Visible;
            // Not hit-testable, so clicks pass through the toast to the controls beneath it.
            ToastHost.IsHitTestVisible = false;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            var moveIn = new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            ToastHost.BeginAnimation(OpacityProperty, fadeIn);
            tt.BeginAnimation(TranslateTransform.YProperty, moveIn);

            await Task.Delay(durationMs);

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            var moveOut = new DoubleAnimation(0, -10, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // wait for animation to finish
            var tcs = new TaskCompletionSource<bool>();
            // The end of the fade-out completes the task, so hiding waits until the opacity
            // reaches 0.
            fadeOut.Completed += (_, __) => tcs.TrySetResult(true);
            ToastHost.BeginAnimation(OpacityProperty, fadeOut);
            tt.BeginAnimation(TranslateTransform.YProperty, moveOut);
            await tcs.Task;

            // Hidden keeps the toast's layout space, so the rest of the window does not shift when
            // it disappears.
            ToastHost.Visibility = Visibility.Hidden;
        }
        private void SetBusy(bool isBusy)
        {
            // Only the submit button is toggled; the other inputs stay editable while a report is
            // sending.
            BtnSubmit.IsEnabled = !isBusy;
           
        }

    }
}
