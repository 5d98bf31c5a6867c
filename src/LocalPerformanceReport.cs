/*
 * Lets another process ask a running window for a performance report through a named auto-reset
 * event. The constructor registers a thread-pool wait on the event, and each signal queues one
 * background-priority WriteReport call on the window's dispatcher. WriteReport then replaces
 * Runtime-latest.txt in a Reports folder next to the app. Request is the sending side: it opens
 * the event by name and sets it. Dispose sets disposed before unregistering, so a report already
 * queued skips writing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace DesktopFir
{
    // Writes the window's performance snapshot to the Reports folder each
    // time the named wait handle is signalled.
    internal sealed class LocalPerformanceReport : IDisposable
    {
        private readonly EventWaitHandle request;
        private readonly RegisteredWaitHandle listener;
        private readonly FirWindow window;
        /// <summary>
        /// Holds 1 while a report is queued on the dispatcher; signals that arrive meanwhile are
        /// dropped, so a burst produces one report.
        /// </summary>
        private int queued;
        private volatile bool disposed;

        internal LocalPerformanceReport(FirWindow target, string name)
        {
            window = target;
            request = new EventWaitHandle(
                false,
                EventResetMode.AutoReset,
                name);
            listener = ThreadPool.RegisterWaitForSingleObject(
                request,
                delegate
                {
                    // Interlocked.Exchange tests and claims the slot in one step, so two pool
                    // callbacks cannot queue two reports.
                    if (disposed || window.Dispatcher.HasShutdownStarted
                      || Interlocked.Exchange(ref queued, 1) != 0)
                        return;
                    try
                    {
                        window.Dispatcher.BeginInvoke(
                            DispatcherPriority.Background,
                            (Action)delegate
                            {
                                try { if (!disposed) WriteReport(); }
                                finally { Interlocked.Exchange(ref queued, 0); }
                            });
                    }
                    catch (InvalidOperationException)
                    {
                        // Nothing was queued, so the slot is released for a later signal.
                        Interlocked.Exchange(ref queued, 0);
                    }
                },
                null,
                -1,
                false);
        }

        /// <summary>
        /// Returns 0 after signalling, 2 when no event of that name exists, 3 when access is denied
        /// and 4 on an I/O error.
        /// </summary>
        internal static int Request(string name)
        {
            try
            {
                using (var wait = EventWaitHandle.OpenExisting(name))
                {
                    wait.Set();
                    return 0;
                }
            }
            catch (WaitHandleCannotBeOpenedException) { return 2; }
            catch (UnauthorizedAccessException) { return 3; }
            catch (IOException) { return 4; }
        }

        private void WriteReport()
        {
            string directory = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Reports");
            string temporary = null;
            try
            {
                Directory.CreateDirectory(directory);
                temporary = Path.Combine(
                    directory,
                    ".runtime-" + Guid.NewGuid().ToString("N") + ".tmp");
                string latest = Path.Combine(
                    directory,
                    "Runtime-latest.txt");
                // The snapshot goes first to a uniquely named temporary file with a UTF-8 byte
                // order mark, so Runtime-latest.txt is never written in place.
                File.WriteAllText(
                    temporary,
                    window.LocalPerformanceSnapshot(),
                    new UTF8Encoding(true));
                if (File.Exists(latest))
                {
                    try { File.Replace(temporary, latest, null); }
                    catch (PlatformNotSupportedException)
                    {
                        // When File.Replace is unsupported or fails with an I/O error, the old
                        // report is deleted and the temporary file is moved in instead.
                        File.Delete(latest);
                        File.Move(temporary, latest);
                    }
                    catch (IOException)
                    {
                        File.Delete(latest);
                        File.Move(temporary, latest);
                    }
                    // Clearing temporary marks it as moved, so the finally block leaves it alone.
                    temporary = null;
                }
                else
                {
                    File.Move(temporary, latest);
                    temporary = null;
                }
            }
            catch (Exception error)
            {
                // Any other failure is dropped and leaves the previous report; only
                // OutOfMemoryException and ThreadAbortException propagate.
                if (error is OutOfMemoryException)
                    throw;
                if (error is ThreadAbortException)
                    throw;
            }
            finally
            {
                // A temporary file left by a failed step is removed, and errors while removing it
                // are ignored.
                if (temporary != null)
                {
                    try
                    {
                        if (File.Exists(temporary))
                            File.Delete(temporary);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        public void Dispose()
        {
            disposed = true;
            listener.Unregister(null);
            request.Dispose();
        }
    }
}
