/*
 * Starts a recorder download through the service, then polls its progress about every 500 ms and
 * drives the shared DownloadProgressBar until the download reaches 100 or a newer download cancels
 * it. Each call cancels the token source held in _dlCts and installs its own, so only the latest
 * tracking loop updates or hides the bar. The download handle and output path are kept in fields,
 * and the completion step uses the path to decide whether to offer OpenDownloadedBtn. Progress
 * from the service is clamped to 0–100; the file-size branch treats progress as indeterminate.
 */
using RenraTo.Models;
using RenraTo.Services;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

namespace RenraTo
{
    public partial class MainWindow : Window
    {
        private enum PlaybackType
        {
            None,
            RemoteByTime,
            RemoteByFile,
            LocalFile,
            RtspStream
        }

        public enum TileVideoSource
        {
            None,
            LocalFile,
            DeviceRecorded,
            RtspStream
        }

        /// <summary>
        /// Only one download is tracked at a time. Tracking ends when the recorder's progress
        /// reaches 100, or when the token is cancelled.
        /// </summary>
        private async Task StartDownloadAndTrackAsync(string devId, DownloadRequest req)
        {
            // Declared outside the try so the outer catch can check it. If the failure comes
            // before the assignment, the token is still default, is never cancelled, and the bar
            // is hidden.
            CancellationToken ct = default;
            try
            {
                // Cancelling the previous source ends the older loop at its next delay or
                // condition check. Any exception from that cancel is ignored so the new download
                // still starts.
                try { _dlCts?.Cancel(); } catch { } _dlCts = new CancellationTokenSource();
                ct = _dlCts.Token;

                // make bar visible
                DownloadProgressBar.Visibility = Visibility.Visible;
                DownloadProgressBar.Value = 0;

                // call backend
                var resp = await _svc.StartDownloadAsync(devId, req);
                // Kept in fields rather than locals so they stay readable after this method's own
                // state is gone.
                _activeDownloadHandle = resp.DownloadHandle;
                _activeDownloadPath = req.OutputPath;

                // Only the file-size branch reads these three values.
                long lastSize = 0;
                int stuckPolls = 0;
                var sw = Stopwatch.StartNew();
                // The service reports the recorder's progress for the download just started.
                bool hasApi = true;
                Func<int>? apiPoll = () => _svc.GetDownloadProgress(resp.DownloadHandle);

                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        int percent = -1;
                        if (hasApi && apiPoll != null)
                        {
                            var api = apiPoll();
                            // Clamps the raw value into the bar's range, so 130 shows as 100 and
                            // -5 as 0.
                            percent = Math.Max(0, Math.Min(100, api));
                        }
                        else
                        {
                            // Fallback: observe file growth
                            if (File.Exists(_activeDownloadPath))
                            {
                                var fi = new FileInfo(_activeDownloadPath);
                                long size = fi.Length;
                                // The 0.5 s floor avoids dividing by a near-zero elapsed time on
                                // the first poll.
                                double speed = size / Math.Max(0.5, sw.Elapsed.TotalSeconds);
                                percent = -1; // indeterminate
                                // Counts consecutive polls with no size change. Six such polls at
                                // 500 ms each, about 3 s without growth, end the loop.
                                if (size == lastSize) stuckPolls++; else stuckPolls = 0;
                                lastSize = size;
                                Dispatcher.Invoke(() =>
                                {
                                    // show activity; size increasing
                                    DownloadProgressBar.IsIndeterminate = true;
                                    double mb = size / (1024.0 * 1024.0);
                                    double speedMb = speed / (1024.0 * 1024.0);
                                    // no explicit text area; keep indeterminate to indicate work
                                });
                            }
                            else
                            {
                                Dispatcher.Invoke(() => { DownloadProgressBar.IsIndeterminate = true; });
                            }
                            // Break if very likely complete: file stops growing for a few polls
                            if (stuckPolls >= 6) break;
                        }

                        // update UI
                        if (percent >= 0)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                DownloadProgressBar.IsIndeterminate = false;
                                DownloadProgressBar.Value = percent;
                             });
                            // The 800 ms pause lets the full bar stay visible before it is hidden.
                            // It also uses ct, so a newer download can cut it short.
                            if (percent >= 100)
                            {
                                await Task.Delay(800, ct);
                                break;
                            }
                        }
                        // If ct is cancelled during this delay, TaskCanceledException is caught
                        // below and the while condition then exits the loop.
                        await Task.Delay(500, ct);
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception ex)
                    {
                        // Any other error is logged and shown, and the loop keeps polling.
                        _logger.LogError("Download tracking error:", ex);
                        Dispatcher.Invoke(() =>
                         MessageBox.Show("Download tracking error: " + ex.Message));
                    }
                }

                // A newer download cancelled this tracking and now owns the bar, so no message here.
                if (ct.IsCancellationRequested) return;

                // finished
                Dispatcher.Invoke(() =>
                {
                    DownloadProgressBar.Visibility = Visibility.Collapsed;
                    // "Open downloaded file" is offered once the file is there.
                    if (File.Exists(_activeDownloadPath)) OpenDownloadedBtn.Visibility = Visibility.Visible;
                    // A failure to show the message is ignored, so it cannot fall through to the
                    // outer "Download failed" handler.
                    try { MessageBox.Show("Download complete.", "Download", MessageBoxButton.OK, MessageBoxImage.Information); } catch { }
                });
            }
            catch (Exception ex)
            {
                // Reached mainly when starting the download fails, before any polling begins.
                _logger.LogError($"[StartDownloadAndTrackAsync();] ERROR", ex);
                Dispatcher.Invoke(() =>
                {
                    // The bar is left alone if a newer download has taken it over.
                    if (!ct.IsCancellationRequested) DownloadProgressBar.Visibility = Visibility.Collapsed;
                    MessageBox.Show("Download failed: " + ex.Message);
                });
            }
        }
    }
}
