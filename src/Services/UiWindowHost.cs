using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace RenraTo.Services
{
    /// <summary>
    /// Runs delegates on one background STA thread that has a Win32 message loop. Callers block
    /// until their delegate has finished.
    /// </summary>
    public static class UiWindowHost
    {
        private static readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        private static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private static Thread? _uiThread;
        /// <summary>
        /// The UI thread sets this before _ready is signalled. PostThreadMessage needs this native
        /// id, not the managed thread id.
        /// </summary>
        private static uint _uiThreadId = 0;

        // minimal MSG struct (use full Win32 MSG if you need it)
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int pt_x;
            public int pt_y;
        }

        [DllImport("user32.dll", EntryPoint = "GetMessage")]
        private static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
        private static extern IntPtr DispatchMessage(ref MSG lpMsg);

        [DllImport("user32.dll", EntryPoint = "PeekMessage")]
        private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
        private static extern bool PostThreadMessage(uint idThread, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        /// <summary>Ensure the UI STA thread is started (idempotent).</summary>
        public static void EnsureStarted()
        {
            // Under the lock, concurrent first callers wait until the thread is running and its id
            // is known, so nothing is posted to an unset id.
            lock (_ready)
            {
                if (_uiThread != null) return;
                _uiThread = new Thread(UIThreadMain) { IsBackground = true };
                _uiThread.SetApartmentState(ApartmentState.STA);
                _uiThread.Start();
                _ready.Wait();
            }
        }

        /// <summary>
        /// Invoke a function on the UI thread and return its result (blocks caller).
        /// </summary>
        public static T Invoke<T>(Func<T> fn)
        {
            EnsureStarted();
            // On the UI thread itself the function runs at once: queued, it would wait for itself.
            if (Thread.CurrentThread == _uiThread) return fn();

            // An exception from fn is carried back through the task and rethrown on the calling
            // thread.
            var tcs = new TaskCompletionSource<T>();
            // The action is queued before the message is posted, so the woken loop finds it.
            _queue.Add(() =>
            {
                try
                {
                    var r = fn();
                    tcs.SetResult(r);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });

            // signal the UI thread to check the queue (WM_USER)
            PostThreadMessage(_uiThreadId, 0x0400 /*WM_USER*/, IntPtr.Zero, IntPtr.Zero);

            // blocking wait for result (caller thread)
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>Void overload</summary>
        public static void Invoke(Action action)
        {
            // A dummy result lets the void form reuse the generic path.
            Invoke<object>(() => { action(); return new object(); });
        }

        // UI thread main: run a simple Win32 message loop and drain queued actions
        private static void UIThreadMain()
        {
            _uiThreadId = GetCurrentThreadId();
            // PeekMessage makes the thread's message queue, so a WM_USER posted after _ready is kept.
            PeekMessage(out _, IntPtr.Zero, 0x0400 /*WM_USER*/, 0x0400, 0 /*PM_NOREMOVE*/);
            _ready.Set();

            while (true)
            {
                // If queue has pending actions, execute them (quick)
                if (_queue.TryTake(out var act))
                {
                    // Invoke already catches exceptions inside the action. This catch guards
                    // anything else so the loop keeps running.
                    try { act(); } catch { /* swallow so UI stays alive */ }
                    // The whole queue is drained before the loop blocks again in GetMessage.
                    continue;
                }

                // Block until a Windows message arrives
                int r = GetMessage(out var msg, IntPtr.Zero, 0, 0);
                // WM_QUIT returns 0 and an error returns -1. Either ends the loop and the thread.
                if (r == 0 || r == -1) break; // WM_QUIT or error

                // WM_USER wake-ups are dispatched too. The queue check at the top of the loop, not
                // the dispatch, is what runs the work.
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
    }

}
