using System;
using System.IO;
using System.Threading;

namespace Obsaria
{
    /// <summary>
    /// Watches a single file path for content changes and fires a debounced callback once
    /// the file has been quiet for a configurable period. Thread-safe for concurrent
    /// Dispose calls; the watcher callback may fire from any thread.
    ///
    /// The caller is responsible for keeping a reference and calling Dispose when the
    /// watcher is no longer needed.
    /// </summary>
    internal sealed class FileChangeWatcher : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly Timer _timer;
        private readonly TimeSpan _quietPeriod;
        private readonly Action<FileChangeWatcher> _changed;
        private bool _disposed;
        private volatile bool _failed;
        private readonly object _lock = new object();

        public FileChangeWatcher(
            string fullPath,
            TimeSpan quietPeriod,
            Action<FileChangeWatcher> changed
        )
        {
            FullPath = fullPath;
            _quietPeriod = quietPeriod;
            _changed = changed;

            // The timer is created with no due time, so it only fires after RestartQuietPeriod
            // arms it.
            _timer = new Timer(_ => _changed(this));

            // Only the directory is watched, filtered by file name, so the file can be deleted and
            // recreated and still be tracked.
            _watcher = new FileSystemWatcher(
                Path.GetDirectoryName(fullPath),
                Path.GetFileName(fullPath)
            )
            {
                NotifyFilter =
                    NotifyFilters.FileName
                    | NotifyFilters.Size
                    | NotifyFilters.LastWrite
                    | NotifyFilters.CreationTime,
            };
            // Every event resets a single-shot timer, so a burst of writes produces one callback
            // once the quiet period has passed.
            _watcher.Changed += (_, _) => RestartQuietPeriod();
            _watcher.Created += (_, _) => RestartQuietPeriod();
            _watcher.Deleted += (_, _) => RestartQuietPeriod();
            _watcher.Renamed += (_, _) => RestartQuietPeriod();
            // An error still schedules a callback, so the caller gets a chance to check Failed and
            // rescan.
            _watcher.Error += (_, _) =>
            {
                _failed = true;
                RestartQuietPeriod();
            };
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Absolute path of the file being watched.
        /// </summary>
        public string FullPath { get; }

        /// <summary>
        /// True if the underlying FileSystemWatcher hit an error during its lifetime (most
        /// commonly its internal buffer overflowing under a burst of change events). Once
        /// set, OS-level notifications cannot be recovered for this instance, so a caller
        /// polling for external changes should also compare content identity to detect
        /// changes that the watcher missed.
        /// </summary>
        public bool Failed => _failed;

        /// <summary>
        /// Restarts the quiet period timer. The <c>_lock</c> is required: the field
        /// <c>_disposed</c> is plain mutable state that the FileSystemWatcher thread and
        /// <see cref="Dispose"/> can both touch simultaneously, and the disposed-check
        /// itself is not atomic with the timer change without the lock.
        /// </summary>
        private void RestartQuietPeriod()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                // Due time is the quiet period and the repeat period is infinite, so each restart
                // fires at most once.
                _timer.Change(_quietPeriod, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                    return;
                // The flag is set under the lock, and disposal happens outside it; after this
                // point RestartQuietPeriod can no longer rearm the timer.
                _disposed = true;
            }
            _watcher.Dispose();
            _timer.Dispose();
        }
    }
}
