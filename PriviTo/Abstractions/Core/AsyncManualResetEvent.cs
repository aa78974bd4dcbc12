/*
 * An awaitable manual-reset signal: WaitAsync hands out the current source's task, Set or Throw
 * completes it, and Reset installs a fresh source.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PriviTo.Abstractions.Core
{
    //  https://stackoverflow.com/questions/23654906/wait-on-manual-reset-event-asynchronously
    internal class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> m_tcs = new TaskCompletionSource<bool>();

        public Task WaitAsync() { return m_tcs.Task; }

        public void Set() => m_tcs.TrySetResult(true);
        public void Throw(System.Exception e) => m_tcs.TrySetException(e);

        public void Reset()
        {
            while (true)
            {
                var tcs = m_tcs;
                // A source that hasn't completed is left in place; CompareExchange retries if
                // another thread swapped the source meanwhile.
                if (!tcs.Task.IsCompleted ||
                    Interlocked.CompareExchange(ref m_tcs, new TaskCompletionSource<bool>(), tcs) == tcs)
                    return;
            }
        }
    }
}
