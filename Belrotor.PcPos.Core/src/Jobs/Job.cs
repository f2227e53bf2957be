/*
 * Runs one delegate on its own dedicated thread and exposes the outcome through IAsyncResult-style
 * flags and a manual-reset wait handle. Execute starts the thread; when the delegate finishes,
 * even if it throws, the thread marks the job completed, signals JobWaitEvent and starts every
 * queued continuation in turn. The Wait overloads block on that event and then turn the
 * IsCanceled/IsFaulted flags into a single bool, setting IsTimeOut when the wait runs out.
 * Cancellation goes through a JobCancellationTokenSource, and Dispose aborts the worker thread and
 * disposes the continuations.
 */
using System.Collections.Generic;
using System.Threading;
using Belrotor.PcPos.Core.Common;
using System;

namespace Belrotor.PcPos.Core.Jobs
{
    internal class Job : IAsyncResult , IDisposable 
    {
        public string Name { get ; set; }
        /// <summary>
        /// Cancels the token, wakes every waiter and marks the job canceled. The running delegate
        /// is not stopped here, so the worker thread may still run to the end and call Callback
        /// afterwards.
        /// </summary>
        protected internal virtual void Cancel()
        {
            Token.Cancel();
            JobWaitEvent.Set();
            IsCanceled = true;
        }
        /// <summary>
        /// Set by the worker thread when the delegate throws anything other than
        /// ThreadAbortException; any non-null value makes IsFaulted true.
        /// </summary>
        public virtual Exception Exception { get; protected set; }
        protected virtual JobCancellationTokenSource Token { get; private set; }
        protected virtual Action Action { get; private set; }
        protected virtual Thread Thread { get; set; }
        /// <summary>
        /// Continuation jobs added by ContinueWith. Callback executes them once, so a continuation
        /// added after the job has finished never runs.
        /// </summary>
        protected virtual List<Job> Jobs { get; private set; }

        #region IAsyncResult

        public virtual object AsyncState { get; protected set; }
        /// <summary>
        /// Manual-reset event that stays signaled once the job completes or is canceled. Every Wait
        /// overload blocks on it, and AsyncWaitHandle returns it.
        /// </summary>
        public virtual ManualResetEvent JobWaitEvent { get; set; }
        public virtual ManualResetEvent JobWaiResultEvent { get; set; }
        /// <summary>
        /// Guards the completion step on the worker thread so that the Wait overloads read
        /// IsCompleted, IsCanceled and Exception only before or after that step, never in the
        /// middle of it.
        /// </summary>
        private object LockObject = new object();
        public virtual WaitHandle AsyncWaitHandle { get { return JobWaitEvent; } }
        public virtual bool CompletedSynchronously { get { return false; } }
        public virtual bool IsCompleted { get; protected set; }
        public virtual bool IsCanceled { get; protected set; }
        public virtual bool IsFaulted { get { return Exception != null; } }
        public virtual bool IsTimeOut { get; protected set; }
        #endregion

        /// <summary>
        /// Subscribes to the token's Canceled event here, so canceling a token shared by several
        /// jobs wakes the waiters of each job.
        /// </summary>
        protected Job(JobCancellationTokenSource token = null, object state = null)
        {
            Jobs = new List<Job>();
            AsyncState = state;
            Token = token ?? new JobCancellationTokenSource();
            JobWaitEvent = new ManualResetEvent(false);
            JobWaiResultEvent = new ManualResetEvent(false);
            Token.Canceled += () =>
            {
                // Before Execute has created the thread, cancellation sets no flag here, so the
                // job can still be executed later.
                if (Thread != null)
                {
                    IsCanceled = true;
                    JobWaitEvent.Set();
                }
                   
            };
        }
        public Job(Action action, JobCancellationTokenSource token = null, object state = null)
            : this(token, state)
        {
            Action = action;
        }

        protected virtual void ExecuteCore()
        {
            Action.Invoke();
        }

        /// <summary>
        /// Starts the work. The worker thread runs ExecuteCore, stores any ordinary exception
        /// instead of letting it escape, and in the finally block marks completion and calls
        /// Callback under LockObject. Because of that, continuations start whether the delegate
        /// succeeded, failed or was canceled.
        /// </summary>
        public virtual void Execute()
        {
            // Puts the token's reset event back to unsignaled before a new run begins.
            Token.Token.ResetEvent.Reset();

            Thread = new Thread(() =>
            {
                try
                {
                    ExecuteCore();
                }
                catch (ThreadAbortException tex)
                {
                    Logger.Error(tex);
                    throw tex;
                }

                catch (Exception exception)
                {
                    Logger.Error(exception);
                    // Storing the exception instead of rethrowing it keeps the thread alive into
                    // the finally block, so waiters are still released and the job reports as
                    // faulted.
                    Exception = exception;
                }
                finally
                {
                    lock (LockObject)
                    {
                        IsCompleted = true;
                        Callback();
                        Logger.Debug("async task without waitfinished " + Name);
                    }
                }     
            });
            Thread.Start();
            lock (this)
            {
                // The thread name is set after Start, so code that runs at the very start of the
                // delegate may still see the thread without a name.
                Thread.Name = Name;
            }
        }

        /// <summary>
        /// Queues a new Job for the action, using its own token and state, to run after this job
        /// finishes.
        /// </summary>
        public virtual void ContinueWith(Action action,
            JobCancellationTokenSource token = null, object state = null)
        {
            var job = new Job(action, token, state);
            Jobs.Add(job);
        }

        public virtual void ContinueWith<T>(Func<T> action,
        JobCancellationTokenSource token = null, object state = null)
        {
            // The Func's return value is thrown away, since the continuation is a plain Job and
            // keeps no result.
            var job = new Job(() => action(), token, state);
            Jobs.Add(job);
        }

        /// <summary>
        /// Called on the worker thread while LockObject is held. It signals waiters first and then
        /// starts each continuation, each on its own new thread.
        /// </summary>
        protected virtual void Callback()
        {
            IsCompleted = true;
            JobWaitEvent.Set();

            foreach (var job in Jobs)
                job.Execute();
        }

        /// <summary>
        /// Blocks with no time limit. Returns true only when the job ended without being canceled
        /// and without a stored exception; every other combination of flags returns false.
        /// </summary>
        public virtual bool Wait()
        {
            // Waiting before Execute would block forever, because only the worker thread or a
            // cancel signals the event, so this throws instead.
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            var ret = JobWaitEvent.WaitOne();

            lock (LockObject)
            {
                if (ret)
                {
                    if (!IsCanceled && !IsFaulted)
                    {
                        return true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                        
                    else if (IsCanceled && !IsFaulted)
                        return false;
                    else if (IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else
                        return false;
                }
                else
                {
                    IsTimeOut = true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Same result rules as Wait(), but stops waiting after millisecondsTimeout ms. When the
        /// time runs out it sets IsTimeOut and returns false, and it does not cancel the job. For
        /// example, Wait(500) on a job that needs 2 s returns false with IsTimeOut true, and the
        /// thread keeps running.
        /// </summary>
        public virtual bool Wait(int millisecondsTimeout)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            var ret = JobWaitEvent.WaitOne(millisecondsTimeout);

            lock (LockObject)
            {
                if (ret)
                {
                    Logger.Debug("Remove Task cnacel or fault or complete 0  " + Name);
                    if (!IsCanceled && !IsFaulted)
                    {
                        return true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else if (IsCanceled && !IsFaulted)
                        return false;
                    else if (IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else
                        return false;
                }
                else
                {
                    IsTimeOut = true;
                   
                        if (Thread != null)
                        {
                            Logger.Debug("Remove Task  timeout 0 " + Name);
                        }
                        
                    return false;
                }
            }
        }

        /// <summary>
        /// Lets a caller end the wait early through a second token. Canceling that token marks this
        /// job canceled and signals its event, but does not touch the job's own token.
        /// </summary>
        public virtual bool Wait(int millisecondsTimeout, JobCancellationTokenSource token)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            Action onCanceled = () =>
            {
                lock (LockObject)
                {
                    IsCanceled = true;
                    JobWaitEvent.Set();
                }

            };
            // The handler is attached only while the wait is in progress. It is removed right
            // after WaitOne, so later cancels of the caller's token no longer affect this job.
            token.Canceled += onCanceled;

            var ret = JobWaitEvent.WaitOne(millisecondsTimeout);
            token.Canceled -= onCanceled;

            lock (LockObject)
            {
                if (ret)
                {
                    Logger.Debug("Remove Task cnacel or fault or complete 1 " + Name);
                    if (!IsCanceled && !IsFaulted)
                    {
                        return true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else if (IsCanceled && !IsFaulted)
                        return false;
                    else if (IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else
                        return false;
                }
                else
                {
                    IsTimeOut = true;
                    
                        if (Thread != null)
                        {
                            Logger.Debug("Remove Task timeout cancel 1 " + Name);
                        }
                       
                    return false;
                }
            }
        }

        /// <summary>
        /// Same as the timed overload with a caller token, but waits with no time limit, so only
        /// completion, this job's own cancel or the caller's token can end the wait.
        /// </summary>
        public virtual bool Wait(JobCancellationTokenSource token)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            Action onCanceled = () =>
            {
                lock (LockObject)
                {
                    IsCanceled = true;
                    JobWaitEvent.Set();
                }

            };
            token.Canceled += onCanceled;
            var ret = JobWaitEvent.WaitOne();
            token.Canceled -= onCanceled;

            lock (LockObject)
            {
                if (ret)
                {
                    Logger.Debug("Remove Task cnacel or fault or complete 2  " + Name);
                    if (!IsCanceled && !IsFaulted)
                    {
                        return true;
                    }
                    else if (!IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else if (IsCanceled && !IsFaulted)
                        return false;
                    else if (IsCanceled && IsFaulted)
                    {
                        return false;
                    }
                    else
                        return false;
                }
                else
                {
                    IsTimeOut = true;
                    Logger.Debug("Remove Task timeout cancel 2 " + Name);
                    return false;
                }
            }
        }

        /// <summary>
        /// Ignores the result of WaitOne and reads the flags without LockObject. On timeout it
        /// returns false because IsCompleted is still false, and it never sets IsTimeOut.
        /// </summary>
        public virtual bool Wait(TimeSpan timeout)
        {
            if (Thread == null)
                throw new InvalidOperationException("Job must be executed.");

            JobWaitEvent.WaitOne(timeout);

            if (!IsCanceled)
                return IsCompleted && !IsFaulted;

            return !IsCanceled;
        }

        /// <summary>
        /// Logs the name and hands the action to the current JobFactory, which creates the job;
        /// this method itself does not start anything.
        /// </summary>
        public static Core.Job Run(Action action, string name, JobCancellationTokenSource token = null,
            object state = null)
        {
            Logger.Debug("ADD new TASk  " + name);
            return JobFactory.Current.StartNew(action, name, token, state);
        }

        public static Job<T> Run<T>(Func<T> action, string name,
            JobCancellationTokenSource token = null, object state = null)
        {
            Logger.Debug("ADD new TASk " + name);
            return JobFactory.Current.StartNew(action, name, token, state);
        }
        #region Dispose Pattern

        ~Job()
        {
        }
        public virtual void Dispose()
        {

            Dispose(true);
        }
        
        /// <summary>
        /// Disposes continuations first, then aborts the worker thread if one exists and clears it.
        /// After this, the Wait overloads throw InvalidOperationException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            foreach (var item in Jobs)
                item.Dispose();
            Jobs.Clear();
            if (Thread != null)
                Thread.Abort();
            Thread = null;
            GC.SuppressFinalize(this);
        }

        #endregion
    }


}
