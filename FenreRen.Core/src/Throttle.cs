/*
 * Runs async operations one at a time, waiting a random delay before each one, so requests that
 * share it are spaced out. A one-slot semaphore is the gate. The delay and the work both happen
 * while it is held, so the next caller waits for both.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FenreRen.Core
{
    /// <summary>串行节流器：每次操作前随机 sleep，默认 200-500ms。</summary>
    public sealed class Throttle : IDisposable
    {
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Random is not thread-safe, so Next is called under a lock below.
        /// </summary>
        private readonly Random _rng = new Random(Environment.TickCount * 31);
        private readonly int _minDelayMs;
        private readonly int _maxDelayMs;
        private bool _disposed;

        public int Completed { get; private set; }

        public Throttle(int minDelayMs = 200, int maxDelayMs = 500)
        {
            if (minDelayMs < 0) minDelayMs = 0;
            // A negative minimum becomes 0, and a maximum below the minimum is raised to it, so
            // the delay range is never inverted.
            if (maxDelayMs < minDelayMs) maxDelayMs = minDelayMs;
            _minDelayMs = minDelayMs;
            _maxDelayMs = maxDelayMs;
        }

        public async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken ct = default)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            // A cancelled wait throws here, before the try, so no slot is released that was never
            // taken.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                int delay;
                // Next excludes its upper bound, hence the +1: the defaults give 200 to 500 ms
                // inclusive.
                lock (_rng) delay = _rng.Next(_minDelayMs, _maxDelayMs + 1);
                if (delay > 0) await Task.Delay(delay, ct).ConfigureAwait(false);
                var r = await work().ConfigureAwait(false);
                // Counts only operations that finished without throwing.
                Completed++;
                return r;
            }
            finally
            {
                // Released even when the delay is cancelled or the work throws, so the gate cannot
                // stay shut.
                _gate.Release();
            }
        }

        public Task RunAsync(Func<Task> work, CancellationToken ct = default)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            // Wraps the work so it runs through the same gate and delay as the generic overload.
            return RunAsync(async () => { await work().ConfigureAwait(false); return true; }, ct);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _gate.Dispose();
        }
    }
}
