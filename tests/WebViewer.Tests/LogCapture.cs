using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebViewer.Tests
{
    /// <summary>Keeps every formatted log line, so a test can read what the program logged.</summary>
    public sealed class LogCapture : ILoggerProvider, ILogger
    {
        static LogCapture()
        {
            // Each service timer blocks a pool thread in PLINQ ForAll; Mono adds pool threads too slowly for several controllers.
            ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>
        /// One queue for every category, since CreateLogger always returns this.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public ILoggerFactory Factory()
        {
            return LoggerFactory.Create(b => b.AddProvider(this).SetMinimumLevel(LogLevel.Trace));
        }

        public bool Has(string text)
        {
            return Lines.Any(l => l.Contains(text));
        }

        /// <summary>
        /// Polls every 50 ms, about 100 checks for 5000 ms, and returns without failing on timeout;
        /// callers assert afterwards.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int ms = 5000)
        {
            for (var t = 0; t < ms && !condition(); t += 50)
                Thread.Sleep(50);
        }

        public ILogger CreateLogger(string categoryName) { return this; }
        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) { return null; }
        /// <summary>
        /// Every level is enabled, so Trace lines are captured too.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) { return true; }
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Lines.Enqueue(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
