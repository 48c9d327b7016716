/*
 * Base for background jobs that call Elapsed again and again on a thread-pool timer until
 * disposed. The timer is one-shot: each run re-arms it only after Elapsed returns, so runs never
 * overlap and the interval counts from the end of one run to the start of the next. Exceptions
 * from Elapsed are logged and do not stop the schedule.
 */
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
    /// <summary>
    /// Фоновый процесс: вызывает Elapsed с заданным интервалом, пока не будет освобожден
    /// </summary>
    public abstract class BaseWorker : IDisposable
    {
        private readonly TimeSpan _interval;
        private readonly Timer _timer;
        private bool _disposed;

        protected BaseWorker(string name, TimeSpan interval, bool runAtStart, ILogger logger)
        {
            Name = name;
            Logger = logger;
            _interval = interval;
            _timer = new Timer(_ => Run());
            Logger?.Information("[{Worker}] was started", name);
            // The first run fires at once when runAtStart is set, otherwise after one interval;
            // the infinite period keeps the timer one-shot.
            _timer.Change(runAtStart ? TimeSpan.Zero : interval, Timeout.InfiniteTimeSpan);
        }

        public string Name { get; }
        public ILogger Logger { get; }

        public abstract void Elapsed();

        private void Run()
        {
            try
            {
                Elapsed();
            }
            catch (Exception exception)
            {
                Logger?.Error(exception, "[{Worker}] {Message}", Name, exception.Message);
            }

            // The lock pairs with Dispose so the timer is never re-armed once disposed, since
            // Change on a disposed Timer throws ObjectDisposedException.
            lock (_timer)
            {
                if (!_disposed)
                    _timer.Change(_interval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_timer)
            {
                _disposed = true;
                _timer.Dispose();
            }
        }
    }
}
