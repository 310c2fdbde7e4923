using System;
using System.IO;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The product experience program's event store: usage events (an event id and its data) kept in a file on this
    /// server, one line an event, for the program's collection to read.
    /// </summary>
    public static class LfPEPHelper
    {
        private static readonly object _Sync = new object();
        private static string _DbPath;
        private static string _TempCachePath;

        public static void Initialize(string dbPath, string tempCachePath)
        {
            lock (_Sync)
            {
                _DbPath = dbPath;
                _TempCachePath = tempCachePath;
                Directory.CreateDirectory(tempCachePath);
            }
        }

        public static void LogEvent(string eventId, string data)
        {
            lock (_Sync)
            {
                if (_DbPath == null)
                {
                    throw new InvalidOperationException("LfPEPHelper is not initialized");
                }
                File.AppendAllText(_DbPath, string.Format("{0:o}\t{1}\t{2}{3}", DateTime.UtcNow, eventId, (data ?? "").Replace('\t', ' ').Replace(Environment.NewLine, " "), Environment.NewLine));
            }
        }

        /// <summary>Ends the store's use by this process: its temporary cache goes.</summary>
        public static void Destroy()
        {
            lock (_Sync)
            {
                if (_TempCachePath != null && Directory.Exists(_TempCachePath))
                {
                    Directory.Delete(_TempCachePath, true);
                }
                _DbPath = null;
                _TempCachePath = null;
            }
        }
    }
}
