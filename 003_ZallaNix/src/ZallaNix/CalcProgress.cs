using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Autodesk.Revit.UI;

using ZallaNix.UIForm;

namespace ZallaNix
{

    // ------------------------------------------------------------------
    // CalcProgress: one progress window per calculation run. The window is opened on its own STA
    // thread. One instance per run owns the window; a run begun while another is open attaches to
    // it and neither opens nor closes the window.
    // ------------------------------------------------------------------
    internal sealed class CalcProgress : IDisposable
    {
        /// <summary>
        /// Holds one run at a time for the whole process. Begin sets it and only the owning Dispose
        /// clears it.
        /// </summary>
        private static CalcProgress _current;

        /// <summary>
        /// The calculating thread writes these fields and the window thread's timer reads them.
        /// </summary>
        private volatile int _total;
        private volatile int _done;
        private volatile bool _cancelRequested;
        private volatile bool _rollingBack;
        private volatile bool _syncWhenDone;

        private readonly bool _owns;
        private readonly string _title;
        private readonly bool _dark;
        private readonly bool _offerSync;

        private System.Threading.Thread _thread;
        private volatile System.Windows.Threading.Dispatcher _dispatcher;
        private volatile CalcProgressWindow _window;
        private readonly IntPtr _focusAtStart;

        /// <summary>
        /// How many times to try to put keyboard focus back after the window closes, one try every
        /// <see cref="RestoreFocusInterval"/>.
        /// </summary>
        private const int RestoreFocusTicks = 30;
        private static readonly TimeSpan RestoreFocusInterval = TimeSpan.FromMilliseconds(100);

        // Values the window thread reads while the calculation thread writes them.
        private volatile string _stepKey = "";
        private volatile string _message = "";
        private volatile bool _cancelAllowed = true;

        private DateTime _startedUtc = DateTime.UtcNow;

        /// <summary>How long to wait before showing the window. Quick steps finish inside this and no window is shown.</summary>
        internal static readonly TimeSpan ShowDelay = TimeSpan.FromMilliseconds(750);

        private CalcProgress(string title, bool owns, bool offerSync)
        {
            _title      = title;
            _owns       = owns;
            // Only the owner opens a window, so only the owner needs the sync option, the theme
            // and the focus to restore.
            _offerSync  = owns && offerSync;
            _dark       = owns && SafeIsDark();
            _focusAtStart = owns ? CalcProgressNative.ForegroundWindowOfProcess() : IntPtr.Zero;
        }

        /// <summary>
        /// Open a run. If a run is already open, the returned instance does nothing and the existing run continues.
        /// </summary>
        public static CalcProgress Begin(string title, bool offerSyncAndRelinquish = false)
        {
            // A nested run gets a non-owning instance. Its Dispose returns at once, and Phase and
            // Step still go to the outer run, so the outer window and _current stay as they are.
            if (_current != null)
                return new CalcProgress(title, owns: false, offerSync: false);

            var p = new CalcProgress(title, owns: true, offerSync: offerSyncAndRelinquish);
            _current = p;
            return p;
        }

        /// <summary>
        /// True when the user asked for synchronize-and-relinquish when the calculation is done.
        /// Always false when no option is offered or while a cancellation is being undone.
        /// </summary>
        public bool SyncWhenDone => _offerSync && _syncWhenDone && !_rollingBack;

        /// <summary>Begin a new step. <paramref name="total"/> = 0 means an indeterminate step.</summary>
        public static void Phase(string key, string message, int total = 0)
        {
            var p = _current;
            if (p == null) return;
            p.ThrowIfCancelled();
            p._total = 0;           // indeterminate, while the step is reset
            p._done  = 0;
            p._stepKey = key;
            p._message = message;
            // Total is written last, after Done is back at zero, so the window never pairs the new
            // total with the old count. A negative total clamps to 0, which means an indeterminate
            // step.
            p._total = Math.Max(0, total);
            p.EnsureWindow();
        }

        /// <summary>Mark one piece of work as done.</summary>
        public static void Step()
        {
            var p = _current;
            if (p == null) return;
            p.ThrowIfCancelled();
            p._done++;
        }

        /// <summary>True while the user has asked the running calculation to stop. Cheap; safe to poll.</summary>
        public static bool CancelPressed => _current?._cancelRequested == true;

        /// <summary>Key of the step that is running now, or empty.</summary>
        public static string CurrentStep => _current?._stepKey ?? "";

        /// <summary>
        /// The synchronize-and-relinquish choice of the current run, or null when the run offers no such option.
        /// </summary>
        public static bool? SyncCheckbox => _current is { _offerSync: true } c ? (bool?)c.SyncWhenDone : null;

        /// <summary>
        /// Stop here if the user has asked to.
        /// </summary>
        public static void Checkpoint() => _current?.ThrowIfCancelled();

        /// <summary>
        /// Call once something has been committed that would have to be undone by hand. Cancelling
        /// is no longer possible after this point; a cancellation requested before it is thrown here.
        /// </summary>
        public static void PastCancelPoint()
        {
            var p = _current;
            if (p == null) return;
            // Only the first call can throw. After it, _cancelAllowed is false, so a cancellation
            // is honoured once and never after committed work.
            bool wasAllowed = p._cancelAllowed;
            p._cancelAllowed = false;
            if (wasAllowed && p._cancelRequested)
            {
                var step = p._stepKey;
                p.RollingBackInstance();
                throw new CalculationCancelledException(step);
            }
        }

        /// <summary>
        /// Close the progress window.
        /// </summary>
        public static void Finish() => _current?.CloseWindow();

        /// <summary>Show that the calculation is being undone after a cancellation.</summary>
        public static void RollingBack() => _current?.RollingBackInstance();

        private void RollingBackInstance()
        {
            // Cancel is switched off first, so ThrowIfCancelled cannot throw again during the undo
            // and further Cancel clicks are ignored.
            _cancelAllowed = false;
            _rollingBack = true;
            _total = 0;             // indeterminate
            _message = "Cancelling: undoing the changes made so far";
        }

        public void Dispose()
        {
            if (!_owns) return;

            // Focus is restored only when a window thread was started. A run that never opened a
            // window leaves focus alone.
            bool hadWindow = _thread != null;
            CloseWindow();
            // Only the instance that is current clears _current, so a newer run is never detached
            // by an older one.
            if (ReferenceEquals(_current, this))
                _current = null;
            if (hadWindow)
                RestoreFocusWhenIdle(_focusAtStart);
        }

        /// <summary>
        /// Puts keyboard focus back to the window that had it when the run started. The attempt
        /// repeats every <see cref="RestoreFocusInterval"/> until the focus is back or
        /// <see cref="RestoreFocusTicks"/> attempts have failed.
        /// </summary>
        private static void RestoreFocusWhenIdle(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return;
            try
            {
                int ticksLeft = RestoreFocusTicks;
                // The timer runs on the dispatcher of the disposing thread and only ticks while
                // that thread pumps messages. Background priority keeps the attempts for idle
                // time: 30 × 100 ms gives up to 3 s.
                var timer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background,
                    System.Windows.Threading.Dispatcher.CurrentDispatcher)
                {
                    Interval = RestoreFocusInterval
                };
                timer.Tick += (s, e) =>
                {
                    bool done;
                    try
                    {
                        done = CalcProgressNative.TryRestoreFocus(hWnd);
                    }
                    catch (Exception)
                    {
                        // A failing native call counts as finished, so it is not repeated on every
                        // tick.
                        done = true;
                    }
                    if (done || --ticksLeft <= 0)
                        timer.Stop();
                };
                timer.Start();
            }
            catch (Exception)
            {
            }
        }

        public bool       Owns              => _owns;
        internal string   Title             => _title;
        internal bool     Dark              => _dark;
        internal DateTime StartedUtc        => _startedUtc;
        internal string   Message           => _message;
        internal int      Total             => _total;
        internal int      Done              => _done;
        internal bool     CancelRequested   => _cancelRequested;
        internal bool     CancelAllowed     => _cancelAllowed;
        internal bool     IsRollingBack     => _rollingBack;
        internal bool     OfferSync         => _offerSync;
        /// <summary>
        /// When the sync option is offered, the window appears at once, so the checkbox can be
        /// ticked even when the run is quick.
        /// </summary>
        internal TimeSpan ShowAfter         => _offerSync ? TimeSpan.Zero : ShowDelay;
        internal void SetSyncWhenDone(bool sync) => _syncWhenDone = sync;

        internal void RequestCancel()
        {
            // After the cancel point, or once the window is closing, a request is ignored and
            // never reaches a checkpoint.
            if (_cancelAllowed)
                _cancelRequested = true;
        }

        private void ThrowIfCancelled()
        {
            if (_cancelRequested && _cancelAllowed)
            {
                var step = _stepKey;
                RollingBackInstance();                  // show the undo state before the throw starts unwinding
                throw new CalculationCancelledException(step);
            }
        }

        private void EnsureWindow()
        {
            // Runs at most once per run because _thread is never cleared, and never after the
            // cancel point or after CloseWindow. The delay before showing counts from here.
            if (!_owns || _thread != null || !_cancelAllowed) return;
            _startedUtc = DateTime.UtcNow;

            uint revitThreadId         = CalcProgressNative.GetCurrentThreadId();
            // Captioned windows already open on the calculating thread are snapshotted here, so
            // the progress window later hides only for windows that appear during the run.
            var  revitWindowsAtStart   = CalcProgressNative.VisibleCaptionWindows(revitThreadId, null);
            using (var ready = new ManualResetEventSlim(false))
            {
                _thread = new Thread(() => WindowThread(revitThreadId, revitWindowsAtStart, ready))
                {
                    IsBackground = true,
                    Name = "DorleRa calculation progress"
                };
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
                // The wait is capped at 2 s, so a slow window start never holds up the calculation
                // longer than that. The late Set then finds the event disposed, which WindowThread
                // catches.
                ready.Wait(TimeSpan.FromSeconds(2));
            }
        }

        private void WindowThread(uint revitThreadId, HashSet<IntPtr> revitWindowsAtStart, ManualResetEventSlim ready)
        {
            try
            {
                _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                // A run that was closed before this thread got here has _cancelAllowed false and
                // is not rolling back, so no window is built. A rollback still gets a window, to
                // show the undo state.
                if (_cancelAllowed || _rollingBack)
                    _window = new CalcProgressWindow(this, revitThreadId, revitWindowsAtStart);
            }
            catch (Exception) // anything rendering the window touches
            {
                _window = null;
            }
            finally
            {
                // Whatever happened, the waiting thread goes on; without a window if it failed.
                try { ready.Set(); } catch (ObjectDisposedException) { }
            }

            if (_window == null)
            {
                // No message loop is started, and CloseWindow sees no dispatcher and posts
                // nothing.
                _dispatcher = null;
                return;
            }

            try
            {
                // Blocks until the shutdown posted by CloseWindow. The thread then ends.
                System.Windows.Threading.Dispatcher.Run();
            }
            catch (Exception)
            {
            }
        }

        private void CloseWindow()
        {
            // Turning cancel off here drops any late Cancel click, so no cancellation is thrown
            // after the run has finished.
            _cancelAllowed = false;

            var dispatcher = _dispatcher;
            var window     = _window;
            _dispatcher    = null;     // no result reported after this point
            _window        = null;
            if (dispatcher == null) return;

            try
            {
                // Close and shutdown are posted because WPF objects may only be touched on their
                // own thread. Posting the shutdown at Background priority lets the close run
                // before the loop ends.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    window?.CloseFromOwner();
                    dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                }));
            }
            catch (Exception)    // the window is already gone
            {
            }
        }

        private static bool SafeIsDark()
        {
            try { return RevitUITheme.IsDark; }
            catch (Exception) { return false; }
        }
    }

    internal sealed class CalcProgressWindow : System.Windows.Window
    {
        private readonly CalcProgress _progress;
        private readonly uint _revitThreadId;
        private readonly HashSet<IntPtr> _revitWindowsAtStart;
        private readonly System.Windows.Controls.TextBlock _txtStep;
        private readonly System.Windows.Controls.TextBlock _txtDetail;
        private readonly System.Windows.Controls.TextBlock _txtElapsed;
        private readonly System.Windows.Controls.ProgressBar _bar;
        private readonly System.Windows.Controls.Button _btnCancel;
        private readonly System.Windows.Controls.CheckBox _chkSync;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private bool _closingFromOwner;
        private bool _shownOnce;
        private readonly uint _processId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        public CalcProgressWindow(CalcProgress progress, uint revitThreadId, HashSet<IntPtr> revitWindowsAtStart)
        {
            _progress = progress;
            _revitThreadId = revitThreadId;
            _revitWindowsAtStart = revitWindowsAtStart;

            Title = "DalmeDexBIM - " + progress.Title;
            Width = 520;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ShowInTaskbar = true;

            // The theme is merged into the window's own resources, so nothing here
            // changes the resources the rest of the application uses.
            Resources.MergedDictionaries.Add(DMTheme.LoadThemeFile("DMTheme.xaml"));
            if (progress.Dark)
            {
                Resources.MergedDictionaries.Add(DMTheme.LoadLook(DMLook.Dark));
                DarkTitleBar.Apply(this);
            }
            SetResourceReference(StyleProperty, "DM.Window");

            // The application icon, for an STA thread with no WPF application object.
            try
            {
                string asm = typeof(CalcProgressWindow).Assembly.GetName().Name;
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                    new Uri($"pack://application:,,,/{asm};component/Resources/dm.ico"));
            }
            catch (Exception)
            {
            }

            _txtStep = new System.Windows.Controls.TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,      // a too-long text is cut with an ellipsis
                FontWeight   = System.Windows.FontWeights.SemiBold
            };
            // Exactly two text lines high, whatever the step text holds: a fixed height keeps the
            // progress bar, the detail line and Cancel from moving between steps.
            _txtStep.Loaded += (s, e) =>
            {
                // For example, a font size of 12 with a line spacing of 1.2 gives ceil(28.8) = 29.
                double twoLines = Math.Ceiling(2 * _txtStep.FontSize * _txtStep.FontFamily.LineSpacing);
                _txtStep.Height = twoLines;
            };
            _bar = new System.Windows.Controls.ProgressBar
            {
                Height = 18,
                Minimum = 0,
                Maximum = 100,
                Margin = new System.Windows.Thickness(0, 8, 0, 4)
            };
            _txtDetail = new System.Windows.Controls.TextBlock
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            _txtElapsed = new System.Windows.Controls.TextBlock
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var detailRow = new System.Windows.Controls.Grid();
            detailRow.Children.Add(_txtDetail);
            detailRow.Children.Add(_txtElapsed);

            // Cancel on the right of the button row.
            _btnCancel = new System.Windows.Controls.Button
            {
                Content = "Cancel",
                IsCancel = true,
                MinWidth = 100,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            _btnCancel.SetResourceReference(StyleProperty, "OkCancelButtonStyle");
            _btnCancel.Click += (s, e) => _progress.RequestCancel();

            var buttons = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
            // The checkbox and Cancel share one grid cell, kept apart only by their left and right
            // alignment.
            if (progress.OfferSync)
            {
                _chkSync = new System.Windows.Controls.CheckBox
                {
                    Content = "Synchronize and relinquish when done",
                    IsChecked = false,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                _chkSync.Checked   += (s, e) => _progress.SetSyncWhenDone(true);
                _chkSync.Unchecked += (s, e) => _progress.SetSyncWhenDone(false);
                buttons.Children.Add(_chkSync);
            }
            buttons.Children.Add(_btnCancel);

            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(12) };
            panel.Children.Add(_txtStep);
            panel.Children.Add(_bar);
            panel.Children.Add(detailRow);
            panel.Children.Add(buttons);
            Content = panel;

            Closing += (s, e) =>
            {
                // This path is reached through CloseFromOwner, which sets the flag before calling
                // Close.
                if (_closingFromOwner) return;      // the run's owner closes the window after the run finished
                e.Cancel = true;                    // closing the window by hand asks for a cancellation instead
                _progress.RequestCancel();
                Refresh();
            };

            _timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _timer.Tick += (s, e) => OnTick();
            _timer.Start();
        }

        /// <summary>Called by the run's owner once the calculation is over.</summary>
        public void CloseFromOwner()
        {
            _closingFromOwner = true;
            _timer.Stop();
            // A window that was never shown has nothing to close. The dispatcher shutdown that
            // follows still ends the thread.
            if (IsLoaded || IsVisible)
                Close();
        }

        private void OnTick()
        {
            // Once the window has been shown, it keeps updating even if a later step restarts the
            // clock.
            if (!_shownOnce && (DateTime.UtcNow - _progress.StartedUtc) < _progress.ShowAfter)
                return;                             // quick steps do not flash a window

            Refresh();
            ManageVisibility();
        }

        private void Refresh()
        {
            // Counting past Total is harmless. For example, 12 steps of 10 show "10 of 10" and a
            // full bar. With Total at 0 the division is never reached.
            int total = _progress.Total, done = Math.Min(_progress.Done, total);
            bool rolling = _progress.IsRollingBack;
            bool cancelling = (_progress.CancelRequested && _progress.CancelAllowed) || rolling;

            _txtStep.Text = _progress.Message;
            if (total > 0)
            {
                _bar.IsIndeterminate = false;
                _bar.Value = 100.0 * done / total;
                _txtDetail.Text = done.ToString("N0") + " of " + total.ToString("N0");
            }
            else
            {
                _bar.IsIndeterminate = true;
                _txtDetail.Text = "";
            }
            // A cancel has been asked for but no checkpoint has been reached yet.
            if (cancelling && !rolling)
                _txtDetail.Text = "Stopping after the current item...";

            var elapsed = DateTime.UtcNow - _progress.StartedUtc;
            // For example, 1 h 5 min 3 s shows "1:05:03" and 4 min 7 s shows "4:07".
            _txtElapsed.Text = "Elapsed " + (elapsed.TotalHours >= 1
                ? ((int)elapsed.TotalHours).ToString() + ":" + elapsed.ToString("mm\\:ss")
                : elapsed.ToString("m\\:ss"));

            // _cancelAllowed never becomes true again, so once Cancel is disabled it stays
            // disabled for the rest of the run.
            if (cancelling || !_progress.CancelAllowed)
            {
                _btnCancel.IsEnabled = false;
                _btnCancel.Content = cancelling ? "Cancelling..." : "Cancel";
                // The sync choice is frozen once cancelling starts, and SyncWhenDone already
                // reports false during a rollback.
                if (_chkSync != null && cancelling)
                    _chkSync.IsEnabled = false;
            }
        }

        /// <summary>
        /// The window is hidden while the calculation thread shows a captioned window that was not
        /// there when the run started, and shown otherwise. It is topmost only while the foreground
        /// window belongs to this process or is a "Ghost" window.
        /// </summary>
        private void ManageVisibility()
        {
            // The calculating thread is showing its own dialog, so the progress window hides
            // rather than cover it.
            if (CalcProgressNative.VisibleCaptionWindows(_revitThreadId, _revitWindowsAtStart).Count > 0)
            {
                // A new window is up on the calculation thread: keep out of its way.
                if (IsVisible) Hide();
                return;
            }

            if (!IsVisible)
            {
                // Only the first showing takes the focus.
                ShowActivated = !_shownOnce;
                Show();
                _shownOnce = true;
            }

            // Topmost only while this process, or a "Ghost" window, has the foreground, so the
            // window never sits over other applications.
            bool revitIsActive = CalcProgressNative.ForegroundIsProcessOrGhost(_processId);
            if (Topmost != revitIsActive) Topmost = revitIsActive;
        }
    }

    /// <summary>
    /// Win32 helpers for the progress window.
    /// </summary>
    internal static class CalcProgressNative
    {
        private const int GWL_STYLE = -16;
        private const int WS_CAPTION = 0x00C00000;

        private const uint RDW_UPDATENOW = 0x0100;
        private const uint RDW_ALLCHILDREN = 0x0080;

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadWndProc lpfn, IntPtr lParam);
        private delegate bool EnumThreadWndProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        /// <summary>Repaints <paramref name="hWnd"/> and its children now.</summary>
        internal static void PaintPendingNow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;
            try { RedrawWindow(hWnd, IntPtr.Zero, IntPtr.Zero, RDW_UPDATENOW | RDW_ALLCHILDREN); }
            catch (Exception) { }
        }

        /// <summary>
        /// The visible windows with a caption on the given thread, excluding anything in
        /// <paramref name="except"/>.
        /// </summary>
        internal static HashSet<IntPtr> VisibleCaptionWindows(uint threadId, HashSet<IntPtr> except)
        {
            var found = new HashSet<IntPtr>();
            EnumThreadWindows(threadId, (hWnd, lParam) =>
            {
                // WS_CAPTION is two style bits, so both must be set for a window to count as
                // captioned.
                if (IsWindowVisible(hWnd)
                    && (GetWindowLong(hWnd, GWL_STYLE) & WS_CAPTION) == WS_CAPTION
                    && (except == null || !except.Contains(hWnd)))
                    found.Add(hWnd);
                // Returning true keeps the enumeration going over every window of the thread.
                return true;
            }, IntPtr.Zero);
            return found;
        }

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        /// <summary>True when the foreground window belongs to the given process, or is a "Ghost" window.</summary>
        internal static bool ForegroundIsProcessOrGhost(uint processId)
        {
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            GetWindowThreadProcessId(fg, out uint pid);
            return pid == processId || IsGhost(fg);
        }

        private static bool IsGhost(IntPtr hWnd)
        {
            // Class names longer than 31 characters are cut off, which is enough to compare with
            // "Ghost".
            var cls = new StringBuilder(32);
            GetClassName(hWnd, cls, cls.Capacity);
            return cls.ToString() == "Ghost";
        }

        /// <summary>The foreground window when it belongs to this process, else zero.</summary>
        internal static IntPtr ForegroundWindowOfProcess()
        {
            try
            {
                IntPtr fg = GetForegroundWindow();
                if (fg == IntPtr.Zero) return IntPtr.Zero;
                GetWindowThreadProcessId(fg, out uint pid);
                return pid == GetCurrentProcessId() ? fg : IntPtr.Zero;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>Tries to give <paramref name="hWnd"/> the foreground back; true when no further attempt is needed.</summary>
        internal static bool TryRestoreFocus(IntPtr hWnd)
        {
            if (!IsWindow(hWnd)) return true;                 // the window is gone: no focus to restore

            IntPtr fg = GetForegroundWindow();
            if (fg == hWnd) return true;

            bool settled = fg == IntPtr.Zero || IsGhost(fg);
            if (!settled)
            {
                GetWindowThreadProcessId(fg, out uint pid);
                // Only a disabled window of this process counts as a place to take the focus back from.
                settled = pid == GetCurrentProcessId() && !IsWindowEnabled(fg);
            }
            // Focus is on another application or on an enabled window here, so the user has moved
            // on. Focus is left alone and the retries stop.
            if (!settled) return true;

            // A disabled/hidden window refuses the foreground: report not-restored, retry on the next tick.
            if (!IsWindowVisible(hWnd) || !IsWindowEnabled(hWnd)) return false;

            SetForegroundWindow(hWnd);
            return true;
        }
    }
}
