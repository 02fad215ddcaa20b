/*
 * Hands out one shared lock object per file path, so callers that lock on it serialize their work
 * on the same file.
 */
using System.Collections.Generic;

namespace Belnenex
{
    internal static class CodeLocks
    {
        public static readonly Dictionary<string, object> _fileLocks = new Dictionary<string, object>();
        public static readonly object _globalLock = new object();

        public static object GetFileLock(string filePath)
        {
            // The global lock makes the check and the insert one step, so two threads asking for a
            // new path get the same object. Keys match by exact, case-sensitive string equality,
            // so differently spelled paths get separate locks.
            lock (_globalLock)
            {
                if (!_fileLocks.ContainsKey(filePath))
                {
                    _fileLocks[filePath] = new object();
                }
                return _fileLocks[filePath];
            }
        }
    }
}
