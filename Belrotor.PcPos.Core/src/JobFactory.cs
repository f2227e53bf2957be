/*
 * Creates and immediately starts Job and Job<T> instances. A process-wide instance is reached
 * through Current, which Job.Run uses. Name is set before Execute, so the job's thread gets that
 * name.
 */
using System;

namespace Belrotor.PcPos.Core
{
    public class JobFactory
    {
        private static JobFactory current;
        static readonly object syncObject = new object();

        public Job StartNew(Action action, String name, JobCancellationTokenSource token = null, object state = null)
        {
            Job job = new Job(action, token, state) { Name = name };
            job.Execute();

            return job;
        }

        public Job<T> StartNew<T>(Func<T> action, String name, JobCancellationTokenSource token = null, object state = null)
        {
            Job<T> job = new Job<T>(action, token, state) { Name = name };
            job.Execute();

            return job;
        }

        public static JobFactory Current
        {
            get
            {
                // Double-checked: the lock is taken only while no instance exists, and the second
                // check stops two threads from each creating one.
                if (current == null)
                {
                    lock (syncObject)
                    {
                        if (current == null)
                            current = new JobFactory();
                    }
                }

                return current;
            }
            set
            {
                // Replaces the shared instance without the lock; null makes the next read create a
                // new default factory.
                current = value;
            }
        }
    }
}
