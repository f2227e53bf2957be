/*
 * Checks the core primitives on their own. It covers how Job finishes and is waited on, how
 * JobCancellationTokenSource cancels at once or after a delay and takes a second Dispose, and how
 * the library's own tuples compare with a comparer.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using Belrotor.PcPos.Core;
using Xunit;

namespace Belrotor.PcPos.Tests.Core
{
    /// <summary>
    /// The jobs, cancellation sources and tuples that every terminal exchange runs on.
    /// </summary>
    public class BuildingBlocksTests
    {
        [Fact]
        public void A_finished_job_signals_its_wait_handle_and_a_timed_wait_returns_at_once()
        {
            // Job.Run takes the work and a name, and starts it without the caller waiting.
            var done = Job.Run(() => { }, "done");
            var faulted = Job.Run(() => { throw new InvalidOperationException(); }, "faulted");

            var signalled = done.AsyncWaitHandle.WaitOne(5000);
            // Wait() without a timeout returns for the faulted job instead of throwing, so the
            // test goes on to check it.
            faulted.Wait();
            // Both jobs have already finished, so each five-second wait below must return at once;
            // the 4000 ms bound on the stopwatch checks this.
            var watch = Stopwatch.StartNew();

            Assert.True(signalled);
            Assert.True(done.Wait(TimeSpan.FromSeconds(5)));
            // A timed wait returns true for a job that ran to completion and false for one that
            // threw.
            Assert.False(faulted.Wait(TimeSpan.FromSeconds(5)));
            Assert.True(watch.ElapsedMilliseconds < 4000);
        }

        [Fact]
        public void Cancel_reaches_the_token_CancelAfter_waits_for_its_delay_and_Dispose_may_come_twice()
        {
            var source = new JobCancellationTokenSource();
            var token = source.Token;
            var delayed = new JobCancellationTokenSource();

            source.Cancel();
            // Right after CancelAfter(300) the source is not yet cancelled; the token's wait
            // handle is signalled once the delay has passed.
            delayed.CancelAfter(300);
            var early = delayed.IsCancellationRequested;
            var fired = delayed.Token.WaitHandle.WaitOne(5000);
            source.Dispose();
            source.Dispose();
            // AbortSearchOperation on a discovery that never started a search must return without
            // throwing.
            new PcPosDiscovery().AbortSearchOperation();

            Assert.True(token.IsCancellationRequested);
            Assert.False(early);
            Assert.True(fired);
        }

        [Fact]
        public void Tuples_compare_every_component_with_the_given_comparer()
        {
            IStructuralEquatable pair = new Belrotor.PcPos.Core.Tuple<string, string>("a", "B");
            IStructuralEquatable triple = new Belrotor.PcPos.Core.Tuple<string, string, string>("a", "B", "c");

            // Every component is compared with the comparer passed in, so a case-insensitive one
            // makes ("a", "B") equal ("A", "b").
            Assert.True(pair.Equals(new Belrotor.PcPos.Core.Tuple<string, string>("A", "b"), StringComparer.OrdinalIgnoreCase));
            Assert.True(triple.Equals(new Belrotor.PcPos.Core.Tuple<string, string, string>("A", "b", "C"), StringComparer.OrdinalIgnoreCase));
        }
    }
}
