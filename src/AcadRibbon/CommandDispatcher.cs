/*
 * Runs work from background threads on the AutoCAD UI dispatcher captured at startup, either as a
 * plain dispatcher call with a timeout or inside the active document's command context.
 * CaptureDispatcher must run on the main thread first. Until it does, InvokeWithTimeout returns a
 * failed tuple, InvokeOnDispatcher throws, and CheckResponsive reports true. CheckResponsive uses
 * InvokeOnDispatcher to probe quiescence and remembers success. InvokeWithTimeout coordinates its
 * dispatcher callback and the waiting caller through a shared status integer changed only by
 * compare-exchange.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using StringTables;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AcadRibbon
{
    /// <summary>
    /// Captures the AutoCAD main thread dispatcher during Initialize and marshals work onto it,
    /// optionally inside command context.
    /// </summary>
    internal static class CommandDispatcher
    {
        private static System.Windows.Threading.Dispatcher _captured;
        /// <summary>
        /// Once true, it stays true for the process and CheckResponsive stops probing; it is
        /// volatile because different threads read and write it.
        /// </summary>
        private static volatile bool _knownResponsive;
        /// <summary>
        /// Each thread has its own copy, and only the thread running work inside command context
        /// sets it, so every other thread sees false.
        /// </summary>
        [ThreadStatic]
        private static bool _inCommandContext;

        public static bool InCommandContext => _inCommandContext;

        public static bool CheckResponsive()
        {
            if (_knownResponsive) return true;
            if (_captured == null) return true;   // never captured => no live identity => can't tell => be permissive
            // More than three minutes after capture, the app is assumed responsive and the flag is
            // latched without probing.
            if (DateTime.UtcNow - _capturedAt > TimeSpan.FromMinutes(3)) { _knownResponsive = true; return true; }
            object raw;
            try
            {
                // The probe waits at most 1500 ms. A timeout or exception returns false, and so
                // does a non-quiescent result; neither latches the flag, so the next call probes
                // again.
                raw = InvokeOnDispatcher(delegate { return Application.IsQuiescent; }, 1500);
            }
            catch (Exception) { return false; }
            if (raw is bool quiescent && quiescent) { _knownResponsive = true; return true; }
            return false;
        }

        public static void CaptureDispatcher()
        {
            // Set before the capture attempt, so the three-minute window counts from this call
            // even if capture fails.
            _capturedAt = DateTime.UtcNow;
            // CurrentDispatcher belongs to the calling thread, so this call must come from the
            // AutoCAD main thread.
            try { _captured = System.Windows.Threading.Dispatcher.CurrentDispatcher; DiagnosticLog.LogInfo(StringTable.Text330()); }
            catch (Exception ex) { DiagnosticLog.LogError(StringTable.Text331(), ex); }
        }

        public static bool Available => _captured != null;

        /// <summary>
        /// Until CaptureDispatcher runs, this holds the type initialization time.
        /// </summary>
        private static DateTime _capturedAt = DateTime.UtcNow;

        public static (bool Ok, object Out) InvokeWithTimeout(Func<object> work, bool runCommand = true, int enterWaitMs = 8000, int noReplyMs = 600000)
        {
            var disp = _captured;
            if (disp == null) return (false, null);

            // 0 means pending, 1 means the command-context callback claimed the work, and 2 means
            // abandoned, either refused by the callback or given up by the caller. Whichever side
            // moves it from 0 first wins, so work never runs after the caller has reported
            // failure.
            int status = 0;
            var acquire = new ManualResetEventSlim(false);
            var promise = new TaskCompletionSource<object>();
            disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate
            {
                try
                {
                    var docMgr = Application.DocumentManager;
                    var doc  = docMgr.MdiActiveDocument;
                    // When no document is open or AutoCAD is busy, the call is refused rather than
                    // queued.
                    if (doc == null || !doc.Editor.IsQuiescent || !Application.IsQuiescent)
                    {
                        if (Interlocked.CompareExchange(ref status, 2, 0) == 0)
                            DiagnosticLog.LogInfo(StringTable.CachedText789());
                        acquire.Set();
                        return;
                    }
                    docMgr.ExecuteInCommandContextAsync(async delegate(object _)
                    {
                        // If the caller already timed out and set status 2, this returns without
                        // running work.
                        if (Interlocked.CompareExchange(ref status, 1, 0) != 0) return;
                        acquire.Set();
                        Editor ed = docMgr.MdiActiveDocument?.Editor;
                        bool commandStarted = false;
                        if (runCommand && ed != null)
                        {
                            try
                            {
                                // If the command wrapper fails to start, the failure is logged and
                                // work still runs without it.
                                await ed.CommandAsync(StringTable.CachedText796(), StringTable.CachedText797());
                                commandStarted = true;
                            }
                            catch (Exception ex) { DiagnosticLog.LogInfo(StringTable.CachedText798() + ex.Message); }
                        }
                        _inCommandContext = true;
                        try
                        {
                            try
                            {
                                promise.TrySetResult(work());
                            }
                            catch (Exception ex) { promise.TrySetException(ex); }
                        }
                        finally
                        {
                            _inCommandContext = false;
                            // The closing command is issued only when the opening one succeeded.
                            if (commandStarted && ed != null)
                            {
                                try { await ed.CommandAsync(StringTable.CachedText796(), StringTable.CachedText799()); }
                                catch (Exception ex) { DiagnosticLog.LogError(StringTable.CachedText800(), ex); }
                            }
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    if (Interlocked.CompareExchange(ref status, 2, 0) == 0)
                        DiagnosticLog.LogInfo(StringTable.CachedText790() + ex.Message);
                    acquire.Set();
                }
            }));

            // The wait result is ignored: status alone decides, and if nothing claimed the work in
            // time, the caller sets 2 and returns failure.
            acquire.Wait(enterWaitMs);
            if (Interlocked.CompareExchange(ref status, 2, 0) == 0)
                return (false, null);
            // Status is now 1 or 2; a 2 here means the callback refused.
            if (Volatile.Read(ref status) != 1)
                return (false, null); // defensive: unexpected terminal state, avoid unbounded wait

            try
            {
                // The default noReplyMs of 600000 gives ten minutes; a timeout throws but does not
                // stop the work.
                if (!promise.Task.Wait(noReplyMs))
                    throw new TimeoutException(StringTable.Text332());
                return (true, promise.Task.Result);
            }
            catch (AggregateException ae) when (ae.InnerException != null)
            {
                // Rethrows the inner exception with its original stack; the following throw only
                // satisfies the compiler's return-path check.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ae.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Unlike InvokeWithTimeout, this runs work directly on the dispatcher without checking
        /// quiescence or entering command context.
        /// </summary>
        public static object InvokeOnDispatcher(Func<object> work, int timeoutMs = 15000)
        {
            var disp = _captured;
            if (disp == null) throw new InvalidOperationException(StringTable.Text333());
            var promise = new TaskCompletionSource<object>();
            disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(delegate
            {
                try { promise.TrySetResult(work()); } catch (Exception ex) { promise.TrySetException(ex); }
            }));
            try
            {
                // On timeout the queued work is not removed and may still run later.
                if (!promise.Task.Wait(timeoutMs)) throw new TimeoutException(StringTable.Text334());
                return promise.Task.Result;
            }
            catch (AggregateException ae) when (ae.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ae.InnerException).Throw();
                throw;
            }
        }
    }
}
