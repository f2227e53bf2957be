/*
 * Runs a delegate on its own dedicated thread and exposes it as an IAsyncResult. Execute starts
 * the thread, which stores any exception and then, under LockObject, marks the job complete,
 * signals JobWaitEvent and starts the queued continuations. The Wait overloads block on
 * JobWaitEvent and return true only for a job that has neither been canceled nor faulted.
 * Cancellation through a JobCancellationTokenSource only sets flags and signals the event, so
 * waiters return while the job's thread keeps running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Belrotor.PcPos.Core.Common;

namespace Belrotor.PcPos.Core
{
    /// <summary>
    /// Adds a result to Job: the Func's return value is stored in Result when the thread finishes.
    /// </summary>
    public class Job<T> : Job, IDisposable
    {
        #region Constructors

        public Job(Func<T> func, JobCancellationTokenSource token = null, object state = null)
            : base(token, state)
        {
            Func = func;
        }

        #endregion

        #region Properties

        protected virtual Func<T> Func { get; private set; }

        public virtual T Result { get; protected set; }

        #endregion

        #region Method

        protected override void ExecuteCore()
        {
            // If Func throws, Result is never assigned and keeps default(T); the exception ends up
            // in Exception.
            Result = Func();
        }

        protected override void Dispose(bool disposing)
        {
            // Cleared before the base disposal, which aborts the thread.
            Func = null;

            base.Dispose(disposing);
        }

        #endregion
    }

    public class Job : IAsyncResult, IDisposable
    {
        #region Fields

        /// <summary>
        /// Set before Execute by JobFactory, because Execute copies it to the thread name.
        /// </summary>
        public string Name;
        #endregion

        #region Method
        /// <summary>
        /// Token.Cancel raises Canceled, whose constructor handler acts only once Thread exists.
        /// Setting the event and the flag here as well covers a job that was never executed.
        /// </summary>
        protected internal virtual void Cancel()
        {
            Token.Cancel();
            JobWaitEvent.Set();
            this.IsCanceled = true;
        }
        #endregion

        #region Properties

        public virtual Exception Exception { get; protected set; }
        protected virtual JobCancellationTokenSource Token { get; private set; }
        protected virtual Action Action { get; private set; }
        protected virtual Thread Thread { get; set; }
        /// <summary>
        /// Continuations added by ContinueWith, started in Callback once this job finishes.
        /// </summary>
        protected virtual List<Job> Jobs { get; private set; }
        public virtual object AsyncState { get; protected set; }
        public virtual ManualResetEvent JobWaitEvent { get; set; }
        /// <summary>
        /// Created and never signalled by the code here.
        /// </summary>
        public virtual ManualResetEvent JobWaiResultEvent { get; set; }

        public virtual WaitHandle AsyncWaitHandle
        {
            // JobWaitEvent, which is signalled on completion and on cancellation.
            get { return JobWaitEvent; }
        }

        public virtual bool CompletedSynchronously
        {
            get { return false; }
        }

        public virtual bool IsCompleted { get; protected set; }

        public virtual bool IsCanceled { get; protected set; }

        public virtual bool IsFaulted
        {
            get { return Exception != null; }
        }

        public virtual Boolean IsTimeOut { get; protected set; }

        /// <summary>
        /// Serializes completion and continuation execution against ContinueWith and against the
        /// Wait result checks, so Jobs is not modified while Callback enumerates it.
        /// </summary>
        private object LockObject = new object();
        #endregion

        #region Constructors

        protected Job(JobCancellationTokenSource token = null, object state = null)
        {
            Jobs = new List<Job>();
            AsyncState = state;

            // Each job gets its own source when none is given, so Cancel always has a token to act
            // on.
            Token = token ?? new JobCancellationTokenSource();
            JobWaitEvent = new ManualResetEvent(false);
          
            JobWaiResultEvent = new ManualResetEvent(false);

            // A cancellation before Execute has created the thread does not mark the job canceled
            // through this handler.
            this.Token.Canceled += () =>
                {
                    if (Thread != null)
                    {
                        this.IsCanceled = true;
                        JobWaitEvent.Set();
                    }
                };
        }

        public Job(Action action, JobCancellationTokenSource token = null, object state = null)
            : this(token, state)
        {
            Action = action;
        }

        #endregion

        #region Method


        protected virtual void ExecuteCore()
        {
            Action();
        }

        public virtual void Execute()
        {

            // Clears the token's wait handle so it reads as unsignalled for this run, even if it
            // was signalled before.
            this.Token.Token.ResetEvent.Reset();

            Thread = new System.Threading.Thread(() =>
            {
                try
                {
                    ExecuteCore();
                }
                catch (ThreadAbortException tex)
                {
                    // An abort, for example from Dispose, is passed on instead of being stored, so
                    // an aborted job is not reported as faulted; the finally block still runs.
                    throw tex;
                }
                catch (Exception ex)
                {
                    // The exception is stored instead of thrown, so IsFaulted turns true and the
                    // Wait methods return false.
                    Exception = ex;
                }
                finally
                {
                    // IsCompleted, the event and the continuations are all set under the lock, so
                    // a Wait that wakes reads a consistent state.
                    lock (this.LockObject)
                    {
                        this.IsCompleted = true;
                        Callback();
                        Logger.Debug("async task without waitfinished " + Name);
                    }
                }
            });

            Thread.Start();

            // Set after Start; the thread may already be running under no name for a short time.
            Thread.Name = this.Name;
        }

        public virtual void ContinueWith(Action action, JobCancellationTokenSource token = null, object state = null)
        {
            // The continuation is only queued. It runs only if added before this job's Callback
            // runs; one added later is never executed.
            Job job = new Job(action, token, state);

            lock (this.LockObject)
                Jobs.Add(job);
        }

        public virtual void ContinueWith<T>(Func<T> action, JobCancellationTokenSource token = null, object state = null)
        {
            Job<T> job = new Job<T>(action, token, state);

            lock (this.LockObject)
                Jobs.Add(job);
        }

        protected virtual void Callback()
        {
            // Signalled before the continuations run, so waiters on this job wake without waiting
            // for its continuations to finish.
            IsCompleted = true;
            JobWaitEvent.Set();
            // Each continuation runs on its own new thread, so this loop does not wait for them.
            foreach (Job job in Jobs)
                job.Execute();
        }

        public virtual bool Wait()
        {
            // Thread is set only by Execute, so waiting on a job that was never started is
            // refused.
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");


            bool result = JobWaitEvent.WaitOne();
            var resultval = false;

            lock (this.LockObject)
            {
                // All the branches reduce to one rule: the result is true exactly when the job is
                // neither canceled nor faulted.
                if (result)
                {
                    if (!IsCanceled && !IsFaulted)
                        resultval = true;

                    else if (!IsCanceled && IsFaulted)
                        resultval = false;

                    else if (IsCanceled && !IsFaulted)
                        resultval = false;

                    else if (IsCanceled && IsFaulted)
                        resultval = false;

                    else
                        resultval = false;
                }
                else
                {
                    IsTimeOut = true;
                    resultval = false;
                }
            }
            return resultval;
        }

        public virtual bool Wait(int millisecondsTimeout)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            // WaitOne returning false means the timeout elapsed: IsTimeOut is set, but the job's
            // thread keeps running.
            bool result = JobWaitEvent.WaitOne(millisecondsTimeout);
            var resultval = false;

            lock (this.LockObject)
            {
                if (result)
                {
                    if (!IsCanceled && !IsFaulted)
                        resultval = true;

                    else if (!IsCanceled && IsFaulted)
                        resultval = false;

                    else if (IsCanceled && !IsFaulted)
                        resultval = false;

                    else if (IsCanceled && IsFaulted)
                        resultval = false;

                    else
                        resultval = false;

                    Logger.Debug("Remove Task cnacel or fault or complete 0  " + Name);

                }
                else
                {
                    IsTimeOut = true;
                    resultval = false;
                }
            }
            return resultval;
        }

        public virtual bool Wait(int millisecondsTimeout, JobCancellationTokenSource token)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            // A handler is added to the caller's token for this wait and removed when it ends.
            Action onCanceled = () =>
                {
                    lock (this.LockObject)
                    {
                        this.IsCanceled = true;
                        this.JobWaitEvent.Set();
                    }
                };
            // Canceling the caller's token sets IsCanceled and wakes this wait, so it returns
            // false while the job itself continues.
            token.Canceled += onCanceled;

            var result = this.JobWaitEvent.WaitOne(millisecondsTimeout);
            // Unsubscribed so that canceling the caller's token later cannot mark this job
            // canceled.
            token.Canceled -= onCanceled;
            var resultval = false;
            lock (this.LockObject)
            {
                if (result)
                {
                    if (!IsCanceled && !IsFaulted)
                        resultval = true;

                    else if (!IsCanceled && IsFaulted)
                        resultval = false;

                    else if (IsCanceled && !IsFaulted)
                        resultval = false;

                    else if (IsCanceled && IsFaulted)
                        resultval = false;

                    else
                        resultval = false;

                    Logger.Debug("Remove Task cnacel or fault or complete 1 " + Name);
                }
                else
                {
                    // A timeout sets IsTimeOut only; the thread is neither stopped nor detached.
                    IsTimeOut = true;
                    if (Thread != null)
                    {
                        Logger.Debug("Remove Task timeout cancel 1 " + Name);
                    }
                    resultval = false;
                }
            }
            return resultval;
        }

        public virtual bool Wait(JobCancellationTokenSource token)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            Action onCanceled = () =>
                {
                    lock (this.LockObject)
                    {
                        this.IsCanceled = true;
                        this.JobWaitEvent.Set();
                    }
                };
            // Only the caller's token can wake this wait before completion; otherwise it blocks
            // until the job finishes or Cancel is called.
            token.Canceled += onCanceled;

            var result = this.JobWaitEvent.WaitOne();
            token.Canceled -= onCanceled;
            var resultval = false;

            lock (this.LockObject)
            {
                if (result)
                {
                    if (!IsCanceled && !IsFaulted)
                        resultval = true;

                    else if (!IsCanceled && IsFaulted)
                        resultval = false;

                    else if (IsCanceled && !IsFaulted)
                        resultval = false;

                    else if (IsCanceled && IsFaulted)
                        resultval = false;

                    else
                        resultval = false;

                    Logger.Debug("Remove Task cnacel or fault or complete 2  " + Name);

                }
                else
                {
                    IsTimeOut = true;
                    Logger.Debug("Remove Task timeout cancel 2 " + Name);
                    resultval = false;
                }
            }
            return resultval;
        }

        public virtual bool Wait(TimeSpan timeout)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            // A job that has already completed returns at once. A faulted job returns false, as
            // with the other waits; the else branch always returns false.
            JobWaitEvent.WaitOne(timeout);

            // A job that is still running after the timeout has IsCompleted false, so this returns
            // false.
            if (!IsCanceled)
                return IsCompleted && !IsFaulted;
            else
                return !IsCanceled;
        }

        /// <summary>
        /// The job is already running when this returns, because StartNew calls Execute.
        /// </summary>
        public static Job Run(Action action, String name, JobCancellationTokenSource token = null, object state = null)
        {
            Logger.Debug("ADD new TASk  " + name);
            return JobFactory.Current.StartNew(action, name, token, state);
        }

        public static Job<T> Run<T>(Func<T> action, String name, JobCancellationTokenSource token = null, object state = null)
        {
            Logger.Debug("ADD new TASk " + name);
            return JobFactory.Current.StartNew<T>(action, name, token, state);
        }
        #endregion

        #region Destructor

        ~Job()
        {
        }

        #endregion

        #region Dispose

        public virtual void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Continuations are disposed and the list is cleared before the abort, so the aborted
            // thread's Callback finds none to start.
            foreach (Job j in this.Jobs)
                j.Dispose();

            this.Jobs.Clear();

            if (this.Thread != null)
                this.Thread.Abort();

            this.Thread = null;

            // The finalizer is empty, so suppressing it only skips the finalization queue.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
