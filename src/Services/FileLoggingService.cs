using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace RenraTo.Services
{
    /// <summary>
    /// Appends to one log file per local calendar day and deletes dated files older than
    /// RetentionDays. The lock is static, so all instances in this process share it; it serializes
    /// only writers within this process.
    /// </summary>
    public class FileLoggingService : ILoggingService
    {
        private readonly string _logDirectory;
        private const int RetentionDays = 5;
        // Evita escrituras concurrentes + purga dentro del mismo lock
        private static readonly object _logLock = new object();
        private DateTime _lastPurgeDate = DateTime.MinValue;

        public FileLoggingService()
        {
            // Find logs folder anywhere under a *:/ONVIF Camera Services (depth <= 3)
            const string targetFolder = "ONVIF Camera Services";
            // The first folder named targetFolder on any ready drive is used only if a test file
            // can be created in it; otherwise logs go under CommonApplicationData.
            var foundLogs = FindFolderAcrossDrives(targetFolder, maxDepth: 3);

            string logsDir;
            if (!string.IsNullOrWhiteSpace(foundLogs) && CanWriteToFolder(foundLogs))
            {
                logsDir = foundLogs;
            }
            else
            {
                // Fallback to ProgramData so logging always works (no new file-access surface)
                logsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "onvif camera service",
                    targetFolder,
                    "Logs");
            }

            Directory.CreateDirectory(logsDir);
            _logDirectory = logsDir;
            // Purges once at startup regardless of the last purge date.
            TryPurgeOldLogs(force: true);
        }

        private string GetDailyLogFileName()
        {
            var date = DateTime.Now.ToString("yyyy-MM-dd");
            return $"renraTo_{date}.log";
        }

        /// <summary>
        /// Without force, runs at most once per local calendar day. The date is recorded before
        /// deleting, so a purge that throws is not retried until the next day, and any exception
        /// stops the rest of the pass.
        /// </summary>
        private void TryPurgeOldLogs(bool force)
        {
            try
            {
                if (!force)
                {
                    var today = DateTime.Now.Date;
                    if (_lastPurgeDate.Date == today) return;   // ya se purgó hoy
                }
                _lastPurgeDate = DateTime.Now.Date;

                // Borra logs con antigüedad mayor a RetentionDays
                var files = Directory.GetFiles(_logDirectory, "renraTo_*.log");
                // Example: today is day 10, so the cutoff is day 5; files dated day 4 or earlier
                // are deleted, leaving today and the five days before it. Names that do not parse
                // are kept.
                var cutoffDate = DateTime.Now.Date.AddDays(-RetentionDays);
                foreach (var filePath in files)
                {
                    var name = Path.GetFileNameWithoutExtension(filePath);
                    // Formato: renraTo_YYYY-MM-DD
                    var match = System.Text.RegularExpressions.Regex.Match(name, @"renraTo_+(\d{4}-\d{2}-\d{2})");
                    if (match.Success && DateTime.TryParse(match.Groups[1].Value, out var fileDate))
                    {
                        if (fileDate.Date < cutoffDate.Date)
                            File.Delete(filePath);
                    }
                }
            }
            catch { }
        }

        private static bool CanWriteToFolder(string path)
        {
            try
            {
                var testFile = Path.Combine(path, ".write_test.tmp");
                // DeleteOnClose removes the probe file when the stream closes; any exception
                // counts as not writable.
                using (File.Create(testFile, 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch { return false; }
        }

        private void LogToFile(string? logLevel, string message, Exception? ex = null)
        {
            try
            {
                // Lock para evitar IOException:(file being used by another process)
                // cuando varios hilos escriben a la vez.( pero ojo que hay varios componentes/procesos que escriben a los logs ....)
                lock (_logLock)
                {
                    TryPurgeOldLogs(force: false);   // en cada anexo: si es día nuevo, purga
                    var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                    var currentTime = DateTime.Now.ToString("HH:mm:ss");
                    var logMessage = $"-------------({currentDate})-----------------------------{Environment.NewLine}" +
                                     $"-------------Starts-----------------------------{Environment.NewLine}" +
                                     $"Time: {currentTime}{Environment.NewLine}" +
                                     $"Level: {logLevel}{Environment.NewLine}" +
                                     $"Message: {message}{Environment.NewLine}";
                    if (ex != null)
                    {
                        logMessage += $"Exception: {ex.Message}{Environment.NewLine}";
                        if (!string.IsNullOrEmpty(ex.StackTrace))
                            logMessage += $"StackTrace: {ex.StackTrace}{Environment.NewLine}";
                    }
                    logMessage += $"-------------End------------------------------{Environment.NewLine}{Environment.NewLine}";

                    // Cada fecha calendario = un archivo; a medianoche (servidor local) se escribe en el siguiente archivo automáticamente
                    string logFilePath = Path.Combine(_logDirectory, GetDailyLogFileName());
                    File.AppendAllText(logFilePath, logMessage);
                }
            }
            catch (Exception fileEx)
            {
                Console.WriteLine($"Logging failed: {fileEx.Message}");
                Console.WriteLine($"Original log: [{logLevel}] {message}");
            }
        }

        private async Task LogToFileAsync(string? logLevel, string message, Exception? ex = null)
        {
            try
            {
                // Misma lógica de nombre de archivo: un archivo por día, siguiente archivo a medianoche
                var currentDate = DateTime.Now.ToString("yyyy-MM-dd");
                var currentTime = DateTime.Now.ToString("HH:mm:ss");
                var logMessage = $"-------------({currentDate})-----------------------------{Environment.NewLine}" +
                                 $"-------------Starts-----------------------------{Environment.NewLine}" +
                                 $"Time: {currentTime}{Environment.NewLine}" +
                                 $"Level: {logLevel}{Environment.NewLine}" +
                                 $"Message: {message}{Environment.NewLine}";
                if (ex != null)
                {
                    logMessage += $"Exception: {ex.Message}{Environment.NewLine}";
                    if (!string.IsNullOrEmpty(ex.StackTrace))
                        logMessage += $"StackTrace: {ex.StackTrace}{Environment.NewLine}";
                }
                logMessage += $"-------------End------------------------------{Environment.NewLine}{Environment.NewLine}";

                string logFilePath = Path.Combine(_logDirectory, GetDailyLogFileName());
                // The append runs under the lock with the purge, as in LogToFile: C# forbids await
                // inside a lock block, so it is written synchronously there.
                lock (_logLock)
                {
                    TryPurgeOldLogs(force: false);   // en cada anexo: si es día nuevo, purga
                    File.AppendAllText(logFilePath, logMessage);
                }
            }
            catch (Exception fileEx)
            {
                Console.WriteLine($"Logging failed: {fileEx.Message}");
                Console.WriteLine($"Original log: [{logLevel}] {message}");
            }
        }

        public void LogInfo(string message) => LogToFile("INFO", message);
        public void LogWarning(string message) => LogToFile("WARNING", message);
        public void LogError(string message, Exception? ex = null) => LogToFile("ERROR", message, ex);
        public void LogDebug(string message) => LogToFile("DEBUG", message);

        public Task LogInfoAsync(string message) => LogToFileAsync("INFO", message);
        public Task LogWarningAsync(string message) => LogToFileAsync("WARNING", message);
        public Task LogErrorAsync(string message, Exception? ex = null) => LogToFileAsync("ERROR", message, ex);
        public Task LogDebugAsync(string message) => LogToFileAsync("DEBUG", message);

        /// <summary>
        /// Finds a folder by name starting at each drive root, up to maxDepth folder levels.
        /// E.g. targetName = "ONVIF Camera Services" finds D:\Program Files\ONVIF Camera Services. Drives not permitted to be scanned are skipped.
        /// </summary>
        private static string? FindFolderAcrossDrives(string targetName, int maxDepth = 3)
        {
            // Breadth-first per drive, so the shallowest match on the first drive that has one
            // wins, in DriveInfo.GetDrives order. With maxDepth 3 a name matches up to three
            // levels below the root, as in root\a\b\ONVIF Camera Services; folders at depth 3 are
            // not enumerated.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady) continue;
                string root = drive.RootDirectory.FullName;
                string directRoot = Path.Combine(root, targetName);
                if (Directory.Exists(directRoot)) return directRoot;

                // BFS from drive root: each level is one folder step; maxDepth = number of folder levels only
                var queue = new Queue<(string path, int depth)>();
                queue.Enqueue((root, 0));
                while (queue.Count > 0)
                {
                    var (current, depth) = queue.Dequeue();
                    if (depth >= maxDepth) continue;

                    string name = Path.GetFileName(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    // A drive root's name comes back empty, which IsSkippableFolder treats as
                    // skippable, so the check applies only from depth 1.
                    if (depth > 0 && IsSkippableFolder(name)) continue;

                    List<string> children;
                    try { children = Directory.EnumerateDirectories(current).ToList(); }
                    catch { continue; } // skip drives/paths we're not permitted to enumerate

                    foreach (var child in children)
                    {
                        string childName = Path.GetFileName(child.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                        if (childName.Equals(targetName, StringComparison.OrdinalIgnoreCase)) return child;
                        if (!IsSkippableFolder(childName)) queue.Enqueue((child, depth + 1));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Skips empty names, anything starting with "$" and the listed system folders, ignoring
        /// case.
        /// </summary>
        private static bool IsSkippableFolder(string? folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName)) return true;
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "$Recycle.Bin", "$RECYCLE.BIN", "System Volume Information", "Recovery", "Config.Msi", "MSOCache",
                "ProgramData", "Windows", "bootmgr", "BOOTNXT", "pagefile.sys", "hiberfil.sys", "swapfile.sys"
            };
            if (folderName.StartsWith("$")) return true;
            return skip.Contains(folderName);
        }
    }
}
