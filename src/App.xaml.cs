using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenraTo.RegisterLogin;
using RenraTo.Services;

namespace RenraTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static IHost HostApp { get; private set; }
        public App()
        {

            // Settings are read from the program's own folder, wherever it is started from.
            HostApp = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((services) =>
                {
                    // Registers IHttpClientFactory for services that ask for it.
                    services.AddHttpClient();
                    services.AddSingleton<ILoggingService, FileLoggingService>();
                    services.AddSingleton<IGoogleSheetsService, GoogleSheetsService>();
                    services.AddSingleton<INvrService, NvrService>();
                    services.AddSingleton<JfSdkService>();
                    services.AddSingleton<IEmailService, SmtpEmailService>();
                    // Singleton: one MainWindow instance for the app's lifetime.
                    services.AddSingleton<MainWindow>();
                    services.AddSingleton<System.Net.CookieContainer>();
                    services.AddSingleton<UpgradeService>();
                    // Transient, so each resolve gives a new dialog; a closed WPF window cannot be
                    // shown again.
                    services.AddTransient<SearchResultsDialog>();
                    services.AddSingleton<UniqIdService>();
                }).Build();
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            // Sets up the SQLitePCL provider; this must happen before any SQLite connection is
            // opened.
            SQLitePCL.Batteries_V2.Init();
            base.OnStartup(e);
            try
            {
                RunVcRedistInstaller_FirstTimeOnly();

                var registrations = DeviceDbService.GetAllRegistrations();

                Window startupWindow;

                // With no stored registration the user registers first; otherwise the login window
                // opens.
                if (registrations == null || registrations.Count == 0)
                {
                    startupWindow = new RegistrationWindow();
                }
                else
                {
                    startupWindow = new LoginWindow();
                }

                startupWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Startup error:\n" + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Any startup failure, including one from the installer step, ends the app after
                // the message.
                Current.Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            if (HostApp != null)
            {
                // Disposing the host also disposes the singletons it created.
                HostApp.Dispose();
            }
        }
        /// <summary>
        /// Runs once per Windows user, because the marker lives in that user's AppData folder.
        /// </summary>
        void RunVcRedistInstaller_FirstTimeOnly()
        {
            // Use %AppData% for the marker to avoid permission issues
            string markerDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RenraTo");
            Directory.CreateDirectory(markerDir); // Creates if missing

            string markerFile = Path.Combine(markerDir, "vc_redist.x64.marker");

            // Skip if already ran
            if (File.Exists(markerFile))
                return;

            string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string installerPath = Path.Combine(exeDir, "vc_redist.x64.exe");

            // If the installer is missing → skip silently
            if (!File.Exists(installerPath))
            {
                // The marker is written even without an installer, so the lookup is not repeated
                // on later starts.
                File.WriteAllText(markerFile, "demo.exe missing, marker created to avoid repeated attempts");
                return;
            }

            // Run the installer only once
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                WorkingDirectory = exeDir,
                UseShellExecute = true
            };

            // Not awaited: the marker is written as soon as the installer launches, so a failed or
            // cancelled install is not retried. UseShellExecute lets Windows show any elevation
            // prompt. If the launch throws, no marker is written and the next start tries again.
            Process.Start(psi);

            // Create marker file so the installer never runs again
            File.WriteAllText(markerFile, DateTime.Now.ToString("s"));
        }

    }
}
