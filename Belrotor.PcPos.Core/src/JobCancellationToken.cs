/*
 * A cancellation token with an identity. Each instance gets a new Guid, and equality and hashing
 * go through that Guid and not through the reference. A ManualResetEvent serves as its wait
 * handle, which JobCancellationTokenSource signals on cancel and Job.Execute resets. IsDisposed
 * lets the source skip a token whose event has been closed.
 */
using System;
using System.Threading;

namespace Belrotor.PcPos.Core
{
    public class JobCancellationToken : IDisposable
    {
        #region Property
        protected Guid Id 
        { 
            get; 
            set; 
        }
        #endregion

        #region Constructors

        /// <summary>
        /// The canceled argument sets only the flag; the event always starts unsignalled.
        /// </summary>
        public JobCancellationToken(bool canceled)
        {
            Id = Guid.NewGuid();
            ResetEvent = new ManualResetEvent(false);
            IsCancellationRequested = canceled;
        }

        #endregion

        #region Properties

        public bool CanBeCanceled
        {
            // Only the inverse of the flag: a token that has already been canceled reports that it
            // can no longer be canceled.
            get { return !IsCancellationRequested; }
        }

        public bool IsCancellationRequested { get; set; }

        public WaitHandle WaitHandle
        {
            get { return ResetEvent; }
        }

        protected internal virtual ManualResetEvent ResetEvent { get; private set; }

        /// <summary>
        /// Two nulls are equal and one null is unequal; otherwise the Guids decide, so two
        /// instances are equal only if they share an Id.
        /// </summary>
        public static bool operator !=(JobCancellationToken left, JobCancellationToken right)
        {
            if ((object)left == null && (object)right == null)
                return false;

            if ((object)left == null || (object)right == null)
                return true;

            return left.Id != right.Id;
        }

        public static bool operator ==(JobCancellationToken left, JobCancellationToken right)
        {
            if ((object)left == null && (object)right == null)
                return true;

            if ((object)left == null || (object)right == null)
                return false;

            return left.Id == right.Id;
        }

        public virtual bool Equals(JobCancellationToken other)
        {
            // The cast makes this call the overloaded == operator with a null operand, which
            // returns true only when other is null.
            if (other == (JobCancellationToken)null)
                return false;

            return this == other;
        }

        public override bool Equals(object other)
        {
            return Equals(other as JobCancellationToken);
        }

        /// <summary>
        /// Uses the same Guid as ==, so equal tokens hash alike in dictionaries and sets.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #endregion

        #region Method
        public virtual void Dispose()
        {
            // Set before the event is closed; JobCancellationTokenSource.Cancel checks it and
            // skips the event once it is closed.
            IsDisposed = true;

            ResetEvent.Close();

            ResetEvent = null;

            GC.SuppressFinalize(this);
        }
        public virtual bool IsDisposed { get; private set; }
        #endregion

    }

}
