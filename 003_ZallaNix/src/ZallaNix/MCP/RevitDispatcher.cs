using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// MCP 工具调用的统一派发门 —— 把 MCP 工作交给 Revit 主线程执行，并把返回值送回异步世界。
    ///
    /// MCP 在 <c>Initialize()</c> 时独立实例化一个 ExternalEvent + 一个 <see cref="DMRequestHandler"/>，
    /// 用自己的 Request，不与进程里共享的 <see cref="DMExternalEventHandlerSingleton"/> 混用；
    /// <c>Initialize()</c> 尚未执行时，请求落到那个共享句柄上。
    ///
    /// <list type="bullet">
    /// <item><c>RunAsync&lt;T&gt;</c>：任意线程发起，返回 Task&lt;T&gt;，由 continuation/<c>await</c> 收结果。</item>
    /// <item><c>RunDetached</c>：不要结果，请求失败或从未运行时通知 onNeverRan。</item>
    /// </list>
    /// </summary>
    internal static class RevitDispatcher
    {
        private static DMRequestHandler _handler;
        private static ExternalEvent _event;

        /// <summary>
        /// MCP 主线程工作计数：请求在主线程执行期间 &gt;0，执行完归 0。
        /// </summary>
        private static int _mainThreadDepth;

        /// <summary>
        /// AsyncLocal scopes the flag to one async flow, so concurrent callers do not see each
        /// other's read-only mark.
        /// </summary>
        private static readonly AsyncLocal<bool> _readOnlyCall = new AsyncLocal<bool>();
        private static readonly TimeSpan DialogCheckAfter = TimeSpan.FromSeconds(2);

        /// <summary>
        /// 建 MCP 独立的 ExternalEvent + 句柄。
        /// </summary>
        public static void Initialize()
        {
            // A second call keeps the first event and handler.
            if (_event != null) return;
            _handler = new DMRequestHandler();
            _event = ExternalEvent.Create(_handler);
            RevitEditModeProbe.NoteUiThread();
        }

        /// <summary>
        /// 把一个工作请求送去 Revit 主线程执行：已 Initialize 时走 MCP 独立的 ExternalEvent + DMRequestHandler，
        /// 否则回落到 DMExternalEventHandlerSingleton。
        /// </summary>
        private static void Dispatch(IDMRequest request)
        {
            if (_event != null)
            {
                // The request must be stored before Raise, because the handler reads it when Revit
                // runs the event.
                _handler.Request.Make(request);
                // 被拒的 Raise（Denied / TimedOut）不会运行请求，所以当场让它失败，
                // 调用者立刻收到失败，而不是等到自己的超时。
                ExternalEventRequest raised = _event.Raise();
                // Only IFailableRequest implementations are failed here. Any other request that
                // Revit refuses completes nothing.
                if (raised is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut)
                    (request as IFailableRequest)?.Fail(new InvalidOperationException(
                        $"Revit refused to schedule the MCP ExternalEvent (Raise returned {raised}); the request was not run."));
            }
            else
            {
                // On this path no Raise result is checked, so a refused schedule gives no
                // immediate failure and the caller waits for its own outcome.
                DMExternalEventHandlerSingleton.Instance().Make(request);
            }
        }

        /// <summary>
        /// Declares whether the next main-thread call from this async flow is read-only.
        /// </summary>
        public static void MarkReadOnlyCall(bool readOnly) => _readOnlyCall.Value = readOnly;

        /// <summary>True once Initialize has made the MCP ExternalEvent.</summary>
        public static bool IsInitialized => _event != null;

        /// <summary>True when the calling thread is inside MCP-triggered main-thread work (IExternalEventHandler.Execute).</summary>
        public static bool InMcpCall => _mainThreadDepth > 0;

        /// <summary>在 Revit 主线程执行工作并返回结果（任意线程发起，异步等待）。</summary>
        public static Task<T> RunAsync<T>(Func<UIApplication, T> work)
        {
            // RunContinuationsAsynchronously keeps awaiting code from resuming inline inside
            // TrySetResult. Without it, that code would run on Revit's main thread in the middle
            // of Execute.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The read-only flag is read once here, from the caller's async flow. A later
            // MarkReadOnlyCall does not affect a request that is already queued.
            var request = new TcsRequest<T>(work, tcs, _readOnlyCall.Value);
            Dispatch(request);
            // A queued request cannot run while a window blocks Revit; watch for one while it stays queued.
            if (!tcs.Task.IsCompleted) _ = WatchForBlockingDialogAsync(request);
            return tcs.Task;
        }

        /// <summary>
        /// Fails a still-queued request when Revit shows a window that blocks it, or when the edit-mode
        /// probe reports two consecutive responsive stalls, and reports why.
        /// </summary>
        static async Task WatchForBlockingDialogAsync<T>(TcsRequest<T> request)
        {
            try
            {
                // The start is backdated by 50 ms so the stall clock counts from about when
                // Dispatch queued the request, not from when this watcher began. The
                // StallThreshold test below measures against this point.
                var queuedSince = DateTime.UtcNow - TimeSpan.FromMilliseconds(50);
                // The first check waits 2 s, so requests that run promptly never probe for a
                // window or for edit mode.
                await Task.Delay(DialogCheckAfter).ConfigureAwait(false);
                int responsiveStalls = 0;
                while (request.IsQueued)
                {
                    // Layer 1 — a blocking window.
                    var dialog = RevitDialogProbe.FindBlockingWindow();
                    if (dialog != null)
                    {
                        // TryWithdraw loses if Execute claimed the request in the meantime. The
                        // request then runs and completes its own task, so Fail is called only on
                        // a win. The watcher stops either way.
                        if (request.TryWithdraw())
                            request.Fail(RevitDialogProbe.BlockedError(dialog));
                        return;
                    }

                    // Layer 2 — Revit's edit-mode state, once the request has been queued past the stall threshold.
                    if (DateTime.UtcNow - queuedSince >= RevitEditModeProbe.StallThreshold)
                    {
                        var mode = await RevitEditModeProbe.ProbeAsync().ConfigureAwait(false);
                        // A null mode resets the count, so the two stalls must come from
                        // consecutive samples. A responsive sample followed by a null sample
                        // followed by another responsive sample does not fail the request.
                        responsiveStalls = mode == null ? 0 : responsiveStalls + 1;

                        // TWO consecutive responsive stalls, not one: a single sample can catch a request
                        // that is merely still waiting its turn.
                        if (mode != null && responsiveStalls >= 2 && request.IsQueued)
                        {
                            if (request.TryWithdraw())
                                request.Fail(RevitEditModeProbe.BlockedError(mode));
                            return;
                        }
                    }

                    // Polls once a second for as long as the request is neither claimed nor
                    // completed.
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
            }
            catch
            {
                // Diagnostics only: the request itself still gets its own outcome.
            }
        }

        /// <summary>Runs an action on Revit's main thread; the task completes once it has run.</summary>
        public static Task RunAsync(Action<UIApplication> work)
        {
            // The bool is discarded. An exception from work still faults the returned task.
            return RunAsync<bool>(uiapp => { work(uiapp); return true; });
        }

        // Runs work on Revit's main thread without a result; onNeverRan is told when the request
        // fails or is refused.
        public static void RunDetached(Action<UIApplication> work, Action<Exception> onNeverRan = null)
        {
            Dispatch(new DetachedRequest(work, onNeverRan));
        }

        // Detached Revit work, run inside the same MCP call scope as TcsRequest.
        private sealed class DetachedRequest : IDMRequest, IFailableRequest
        {
            private readonly Action<UIApplication> _work;
            private readonly Action<Exception> _onNeverRan;
            private readonly McpUnits.CallState _call = McpUnits.CaptureCall();

            public DetachedRequest(Action<UIApplication> work, Action<Exception> onNeverRan)
            { _work = work; _onNeverRan = onNeverRan; }

            public void Fail(Exception ex)
            {
                // Exceptions from the callback are swallowed so that Fail never throws into
                // Dispatch or into Execute's catch.
                try { _onNeverRan?.Invoke(ex); } catch { }
            }

            public void Execute()
            {
                try
                {
                    var uiApp = DMRequestHandler.CurrentUIApplication;
                    if (uiApp == null)
                    {
                        Fail(new InvalidOperationException(
                            "DMRequestHandler.CurrentUIApplication was null. ExternalEvent did not run with a UIApplication context; the detached work was skipped."));
                        return;
                    }

                    // The depth is raised only after the null check, and the finally lowers it, so
                    // InMcpCall is false again even when the work throws.
                    _mainThreadDepth++;
                    try
                    {
                        using (new DMUtil.WorkeshareCaches())
                        using (McpUnits.Begin(uiApp, _call))
                            _work(uiApp);
                    }
                    finally
                    {
                        _mainThreadDepth--;
                        RevitDialogProbe.NoteMcpWorkEnded();
                    }
                }
                catch (Exception ex) { Fail(ex); }
            }
        }

        /// <summary>A request that the dispatcher itself can fail when it will not run.</summary>
        private interface IFailableRequest
        {
            void Fail(Exception ex);
        }

        /// <summary>
        /// A request whose result is delivered through a TaskCompletionSource. Execute and the dialog
        /// watcher's withdraw race on one state variable, so exactly one of them wins.
        /// </summary>
        private sealed class TcsRequest<T> : IDMRequest, IFailableRequest
        {
            private readonly Func<UIApplication, T> _work;
            private readonly TaskCompletionSource<T> _tcs;
            private readonly bool _readOnly;
            // 0 = queued, 1 = claimed by Execute, 2 = withdrawn (the dialog/window watcher).
            private int _state;
            private readonly McpUnits.CallState _call = McpUnits.CaptureCall();

            public TcsRequest(Func<UIApplication, T> work, TaskCompletionSource<T> tcs, bool readOnly)
            { _work = work; _tcs = tcs; _readOnly = readOnly; }

            public void Fail(Exception ex)
            {
                // TrySetException lets the first completion win. A later failure from Dispatch,
                // Execute or the watcher is ignored instead of throwing.
                _tcs.TrySetException(ex);
            }

            /// <summary>True until Execute claims the request. A claimed request is Revit's and runs.</summary>
            public bool IsQueued => Volatile.Read(ref _state) == 0 && !_tcs.Task.IsCompleted;

            /// <summary>
            /// Atomically moves the request from queued to withdrawn. Execute's claim goes through the same
            /// variable, so exactly one side wins.
            /// </summary>
            public bool TryWithdraw() => Interlocked.CompareExchange(ref _state, 2, 0) == 0;

            public void Execute()
            {
                // Claim FIRST and bail if the request was already withdrawn.
                if (Interlocked.CompareExchange(ref _state, 1, 0) != 0) return;
                try
                {
                    var uiApp = DMRequestHandler.CurrentUIApplication;
                    if (uiApp == null)
                    {
                        _tcs.TrySetException(new InvalidOperationException(
                            "DMRequestHandler.CurrentUIApplication was null. ExternalEvent did not run with a UIApplication context."));
                        return;
                    }
                    // These run before the depth is raised. If one of them throws, the outer catch
                    // faults the task and the depth stays unchanged.
                    McpServerHost.CaptureActiveDocSnapshot(uiApp);
                    RevitModalState.NoteMainWindow(uiApp);
                    McpSyncWatcher.EnsureSubscribed(uiApp);
                    RevitDialogProbe.EnsureSubscribed(uiApp);

                    // _mainThreadDepth marks our own work as MCP main-thread work while it runs.
                    _mainThreadDepth++;
                    T result;
                    try
                    {
                        using (new DMUtil.WorkeshareCaches())
                        using (McpUnits.Begin(uiApp, _call))
                        {
                            // Read-only calls skip the warning guard, so their results carry no
                            // attached warnings.
                            if (_readOnly)
                            {
                                result = _work(uiApp);
                            }
                            else
                            {
                                // Dismiss this call's warnings and attach them to the answer.
                                using var warningGuard = new SuppressRevitWarnings(uiApp.Application, true);
                                result = _work(uiApp);
                                // Only a JObject result can carry warnings. Any other result type
                                // passes null here.
                                warningGuard.AttachWarnings(result as JObject);
                            }
                            McpUnits.AttachReport(result);
                        }
                    }
                    finally
                    {
                        _mainThreadDepth--;
                        RevitDialogProbe.NoteMcpWorkEnded();
                    }

                    // The result is published after the depth drops and NoteMcpWorkEnded runs.
                    _tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    _tcs.TrySetException(ex);
                }
            }
        }
    }
}
