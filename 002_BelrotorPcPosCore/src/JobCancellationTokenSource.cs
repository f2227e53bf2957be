using System;
using System.Threading;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Owns a single JobCancellationToken. Cancel signals that token's event and raises Canceled
    /// for the jobs that subscribed.
    /// </summary>
    public class JobCancellationTokenSource : IDisposable
    {
        protected internal event Action Canceled;

        /// <summary>
        /// Cancels first, so subscribers are notified before the token and its event are released.
        /// </summary>
        public virtual void Dispose()
        {
            Cancel();

            Token.Dispose();
            Token = null;

            GC.SuppressFinalize(this);
        }

        public JobCancellationTokenSource()
        {
            Token = new JobCancellationToken(false);
        }

        /// <summary>
        /// The delay argument is ignored. Both delayed constructors start a source that has no
        /// cancel scheduled.
        /// </summary>
        public JobCancellationTokenSource(TimeSpan delay)
            : this()
        {
        }

        public JobCancellationTokenSource(int millisecondsDelay)
            : this(TimeSpan.FromMilliseconds(millisecondsDelay))
        {

        }

        public virtual bool IsCancellationRequested { get; private set; }

        public virtual JobCancellationToken Token { get; private set; }

        public virtual void Cancel()
        {
            IsCancellationRequested = true;

            // After the token is disposed, the flag is still set, but the event is not signalled
            // and no subscribers are notified.
            if (!Token.IsDisposed)
            {
                Token.ResetEvent.Set();

                if (Canceled != null)
                    Canceled();
            }
        }

        public virtual void CancelAfter(int millisecondsDelay)
        {
            // The flag is set straight away, so IsCancellationRequested is true before the delay
            // has passed. The event is signalled only when the timer fires.
            IsCancellationRequested = true;
            // The Timer is never stored, so it can be garbage-collected before it fires. A period
            // of -1 makes it fire only once.
            new Timer((state) => Cancel(), null, millisecondsDelay, -1);
        }

        public virtual void CancelAfter(TimeSpan delay)
        {
            CancelAfter((int)delay.TotalMilliseconds);
        }
    }
}
