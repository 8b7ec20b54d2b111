/*
 * Keeps a rolling log of application output lines, each tagged as standard output or standard
 * error with a UTC timestamp, capped at the 500 most recent entries. Adding and snapshotting share
 * one lock, so a reader never sees the queue partway through a trim.
 */
using System.Collections.Concurrent;
using App.Model.WebSockets;

namespace App.Model.System
{
    public class AppOutputEntry
    {
        public DateTime Timestamp { get; set; }

        public OutputType Type { get; set; }

        public string Output { get; set; } = string.Empty;
    }

    public class AppOutputCache
    {
        private readonly ConcurrentQueue<AppOutputEntry> _outputQueue = new ConcurrentQueue<AppOutputEntry>();

        private const int MaxEntries = 500;
        private readonly object _lock = new object();

        public void AddOutput(string output, OutputType type)
        {
            lock (_lock)
            {
                var entry = new AppOutputEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Output = output,
                    Type = type
                };

                _outputQueue.Enqueue(entry);

                // The oldest entries go first, so after the 501st add the first entry is gone.
                while (_outputQueue.Count > MaxEntries)
                {
                    _outputQueue.TryDequeue(out _);
                }
            }
        }

        public IEnumerable<AppOutputEntry> GetOutput()
        {
            lock (_lock)
            {
                // Returns a copied array, so callers can enumerate it while output keeps arriving.
                return _outputQueue.ToArray();
            }
        }
    }
}
