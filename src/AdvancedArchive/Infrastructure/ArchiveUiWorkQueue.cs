/*
 * Runs work one item at a time on the thread pool behind a single-slot semaphore, while counting
 * pending, running and peak pending items. LatestAsync keys work by channel and cancels the
 * previous item of that channel, so only the newest one survives. RunAsync work is not tracked, so
 * CancelAll cannot cancel it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public sealed class ArchiveUiWorkQueue
    {
        readonly SemaphoreSlim _serial = new SemaphoreSlim(1, 1);
        readonly object _gate = new object();
        readonly Dictionary<string, CancellationTokenSource> _latest = new Dictionary<string, CancellationTokenSource>();
        int _pending, _running, _peak;
        public int Pending => Volatile.Read(ref _pending);
        public int Running => Volatile.Read(ref _running);
        public int PeakPending => Volatile.Read(ref _peak);
        public Task<T> LatestAsync<T>(string channel, Func<CancellationToken, T> work, CancellationToken session = default(CancellationToken), int debounceMilliseconds = 0)
        {
            var stop = CancellationTokenSource.CreateLinkedTokenSource(session); CancellationTokenSource old;
            lock (_gate) { _latest.TryGetValue(channel, out old); _latest[channel] = stop; }
            if (old != null) try { old.Cancel(); } catch (ObjectDisposedException) { }
            return Execute(channel, stop, work, debounceMilliseconds);
        }
        public Task<T> RunAsync<T>(Func<CancellationToken, T> work, CancellationToken session = default(CancellationToken)) => Execute<T>(null, CancellationTokenSource.CreateLinkedTokenSource(session), work, 0);
        async Task<T> Execute<T>(string channel, CancellationTokenSource stop, Func<CancellationToken, T> work, int debounce)
        {
            var token = stop.Token; var acquired = false;
            var p = Interlocked.Increment(ref _pending);
            int observed;
            // Raises _peak to p only if p is larger, retrying when another thread changed it
            // between the read and the swap.
            do { observed = Volatile.Read(ref _peak); } while (p > observed && Interlocked.CompareExchange(ref _peak, p, observed) != observed);
            try
            {
                // A superseded item is cancelled while it waits here or on the semaphore, before
                // it ever takes the slot.
                if (debounce > 0) await Task.Delay(debounce, token).ConfigureAwait(false);
                await _serial.WaitAsync(token).ConfigureAwait(false); acquired = true;
                Interlocked.Increment(ref _running);
                // Cancellation is checked before and after the work, so a result that finishes
                // after cancellation is dropped and the task ends as cancelled.
                return await Task.Run(() => { token.ThrowIfCancellationRequested(); var r = work(token); token.ThrowIfCancellationRequested(); return r; }, token).ConfigureAwait(false);
            }
            finally
            {
                if (acquired) { Interlocked.Decrement(ref _running); _serial.Release(); }
                // The channel entry is removed only if it still holds this item's source, so a
                // newer item's source is left in place.
                if (channel != null) lock (_gate) { CancellationTokenSource current; if (_latest.TryGetValue(channel, out current) && ReferenceEquals(current, stop)) _latest.Remove(channel); }
                Interlocked.Decrement(ref _pending);
                stop.Dispose();
            }
        }
        /// <summary>
        /// Copies the sources under the lock and cancels them outside it; a source that is already
        /// disposed is ignored.
        /// </summary>
        public void CancelAll() { CancellationTokenSource[] all; lock (_gate) all = _latest.Values.ToArray(); foreach (var source in all) try { source.Cancel(); } catch (ObjectDisposedException) { } }
        public async Task WaitForIdleAsync(CancellationToken cancellation) { while (Pending != 0) { cancellation.ThrowIfCancellationRequested(); await Task.Delay(10, cancellation).ConfigureAwait(false); } }
    }
}
