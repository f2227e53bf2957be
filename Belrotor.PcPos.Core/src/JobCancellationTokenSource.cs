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

        private Timer cancelTimer;

        /// <summary>
        /// Cancels first, so subscribers are notified before the token and its event are released.
        /// A second call finds no token and does nothing more.
        /// </summary>
        public virtual void Dispose()
        {
            Cancel();

            Token?.Dispose();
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
            if (Token != null && !Token.IsDisposed)
            {
                Token.IsCancellationRequested = true;
                Token.ResetEvent.Set();

                if (Canceled != null)
                    Canceled();
            }
        }

        public virtual void CancelAfter(int millisecondsDelay)
        {
            // The flag and the event are set only when the timer fires. The Timer is kept in a
            // field so that it is not garbage-collected before it fires. A period of -1 makes it
            // fire only once.
            cancelTimer = new Timer((state) => Cancel(), null, millisecondsDelay, -1);
        }

        public virtual void CancelAfter(TimeSpan delay)
        {
            CancelAfter((int)delay.TotalMilliseconds);
        }
    }
}
