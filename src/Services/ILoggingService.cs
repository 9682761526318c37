/*
 * Declares a logger with info, warning, error and debug levels, each in a synchronous and a
 * Task-returning form; only the error calls take an exception.
 */
using System.IO.Compression;

namespace RenraTo.Services
{
    public interface ILoggingService
    {
        void LogInfo(string message);
        void LogWarning(string message);
        void LogError(string message, Exception ex = null);
        void LogDebug(string message);

        Task LogInfoAsync(string message);
        Task LogWarningAsync(string message);
        Task LogErrorAsync(string message, Exception ex = null);
        Task LogDebugAsync(string message);


    }
}
