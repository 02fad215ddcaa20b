/*
 * Records, per process ID, the full path of every image the kernel reports loading while a
 * real-time ETW session runs. Start creates the session, enables only the kernel ImageLoad keyword
 * and pumps events on a long-running task. Kernel_ImageLoad adds each path to a case-insensitive
 * set keyed by PID. Callers read snapshots with GetModulesForPid and drop entries with
 * ClearModulesForPid, and no entry is removed when a process exits. Stop ends the session, and
 * Dispose stops it and also empties the map.
 */
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Belnenex
{
#pragma warning disable CA1416
    public sealed class ModuleFinder : IDisposable
    {
        private readonly string _sessionName;
        /// <summary>
        /// The inner dictionaries act as concurrent sets, and their byte values carry no meaning.
        /// The concurrency level matches the CPU count, with an initial capacity of 1024 PIDs.
        /// </summary>
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, byte>> _modulesByPid =
            new ConcurrentDictionary<int, ConcurrentDictionary<string, byte>>(Environment.ProcessorCount, 1024);

        private TraceEventSession _session;
        private Task _readerTask;
        private CancellationTokenSource _cts;
        private bool _started;
        private bool _disposed;

        public ModuleFinder(string sessionName = null)
        {
            // A fresh GUID suffix gives each instance its own session name unless the caller
            // supplies one.
            _sessionName = sessionName ?? $"EtwImageLoadModuleWatcher-{Guid.NewGuid():N}";
            if (string.IsNullOrWhiteSpace(_sessionName)) _sessionName = "unknown";
        }

        public void Start()
        {
            if (_started)
                throw new InvalidOperationException("Already started");

            _cts = new CancellationTokenSource();

            try
            {
                _session = new TraceEventSession(_sessionName, null, Microsoft.Diagnostics.Tracing.Session.TraceEventSessionOptions.Create);

                _session.EnableKernelProvider(
                    KernelTraceEventParser.Keywords.ImageLoad,
                    KernelTraceEventParser.Keywords.None);

                _readerTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // The handler is attached before Process, which blocks this task until the
                        // session is disposed.
                        _session.Source.Kernel.ImageLoad += Kernel_ImageLoad;
                        _session.Source.Process();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("StartNew: Exception in TraceEventSession processing: " + ex.Message);
                        // Once cancellation has been requested, an exception from the session
                        // being disposed is logged and swallowed. Otherwise it is rethrown and
                        // faults the task.
                        if (!_cts.IsCancellationRequested) throw;
                    }
                }, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                _started = true;
            }
            catch
            {
                // Undoes partial setup so Start can be called again after a failure.
                try { _session?.Dispose(); } catch { }
                _session = null;
                _cts?.Dispose(); _cts = null;
                _started = false;
                throw;
            }
        }

        public void Stop()
        {
            if (!_started) return;

            try
            {
                _cts?.Cancel();

                // Disposing the session ends Source.Process on the reader task, which lets the
                // wait below finish. That wait is capped at 3 seconds.
                try { _session?.Dispose(); } catch { }

                if (_readerTask != null)
                {
                    try { _readerTask.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
                }
            }
            finally
            {
                _readerTask = null;
                _session = null;
                try { _cts?.Dispose(); } catch { }
                _cts = null;
                _started = false;
            }
        }

        public IEnumerable<string> GetModulesForPid(int pid)
        {
            if (_modulesByPid.TryGetValue(pid, out var set))
                return set.Keys.ToArray();
            return Array.Empty<string>();
        }

        public void ClearModulesForPid(int pid)
        {
            _modulesByPid.TryRemove(pid, out _);
        }

        private void Kernel_ImageLoad(ImageLoadTraceData data)
        {
            if (data == null) return;

            int pid = data.ProcessID;
            if (pid <= 0) return;

            var fileName = data.FileName;
            if (string.IsNullOrEmpty(fileName)) return;

            // Paths are compared ignoring case, so one DLL reported with different casing is
            // stored once.
            var set = _modulesByPid.GetOrAdd(pid, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
            set.TryAdd(fileName, 0);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag is set before Stop, so a second Dispose returns at once.
            _disposed = true;
            Stop();
            _modulesByPid.Clear();
        }
    }
#pragma warning restore CA1416
}
