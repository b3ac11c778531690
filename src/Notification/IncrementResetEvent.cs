using System.Threading;

namespace VirtFsService.Notification
{
    /// <summary>
    /// A manual reset event that counts work in progress. Each Increment marks one more piece of
    /// work and resets the event; each Set marks one finished and signals the event once all of
    /// them are done. WaitAll then waits for that moment.
    /// </summary>
    public class IncrementResetEvent
    {
        private readonly ManualResetEvent _allDone;
        private readonly object _lock = new object();
        private int _count;

        /// <summary>
        /// initialState is whether WaitAll passes at once before any work has been counted.
        /// </summary>
        public IncrementResetEvent(bool initialState)
        {
            _allDone = new ManualResetEvent(initialState);
        }

        public void Increment()
        {
            lock (_lock)
            {
                _count++;
                _allDone.Reset();
            }
        }

        /// <summary>
        /// Marks one counted piece of work as finished. A Set with nothing counted signals the
        /// event.
        /// </summary>
        public void Set()
        {
            lock (_lock)
            {
                if (_count > 0)
                {
                    _count--;
                }

                if (_count == 0)
                {
                    _allDone.Set();
                }
            }
        }

        /// <summary>
        /// Waits until every counted piece of work has finished, for at most
        /// millisecondsTimeout. Returns false when the time ran out first.
        /// </summary>
        public bool WaitAll(int millisecondsTimeout)
        {
            return _allDone.WaitOne(millisecondsTimeout);
        }
    }
}
