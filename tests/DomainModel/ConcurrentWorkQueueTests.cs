/*
 * Tests the order in which the static ConcurrentWorkQueue runs work. Work is grouped by partition
 * and by key within a partition, and an action that returns false is unfinished and runs again
 * later. Every worker but one is first blocked with holding actions, so the remaining steps run
 * one at a time and their order can be recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jaltavia.EditVoicepack.DomainModel.Gvp.GvpGenerators;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DomainModel
{
    /// <summary>
    /// The queue is shared by the whole process, so this test sits in the "Machine state"
    /// collection, which xUnit runs one test at a time.
    /// </summary>
    [Collection("Machine state")]
    public class ConcurrentWorkQueueTests
    {
        [Fact]
        public void PartitionsTakeTurnsAndAnUnfinishedActionRunsAgainLater()
        {
            // All workers but one are held busy, so the free one shows the order the queue gives.
            int workers = Environment.ProcessorCount * 2;
            // The GUID prefix keeps these partition names apart from any other work in the shared
            // queue.
            string prefix = Guid.NewGuid().ToString("N");
            var held = new SemaphoreSlim(0);
            var release = new SemaphoreSlim(0);
            for (int i = 0; i < workers; i++)
            {
                // Each holder signals that it has started and then blocks until release is
                // signalled.
                ConcurrentWorkQueue.Enqueue(prefix + "hold", i.ToString("D3"), () => { held.Release(); release.Wait(); return true; });
            }
            for (int i = 0; i < workers; i++)
            {
                // Every holder must be running before the steps are queued, or a free worker could
                // pick them up out of order.
                Assert.True(held.Wait(10000));
            }

            var order = new List<string>();
            var done = new ManualResetEventSlim();
            // Returning false marks the action as unfinished.
            Func<string, Func<bool>> step = name => () =>
            {
                lock (order)
                {
                    order.Add(name);
                    if (order.Count == 5)
                    {
                        done.Set();
                    }
                    // a1 is not finished on its first run.
                    return name != "a1" || order.Count(n => n == "a1") == 2;
                }
            };
            // a2 is queued before a1, yet a1 runs first. The expected order shows keys sorted
            // within a partition, partitions taking turns, and the unfinished a1 running again at
            // the end.
            ConcurrentWorkQueue.Enqueue(prefix + "a", "2", step("a2"));
            ConcurrentWorkQueue.Enqueue(prefix + "a", "1", step("a1"));
            ConcurrentWorkQueue.Enqueue(prefix + "b", "1", step("b1"));
            ConcurrentWorkQueue.Enqueue(prefix + "b", "2", step("b2"));

            // One holder is freed, leaving a single worker for the steps.
            release.Release();
            bool finishedInTime = done.Wait(10000);
            // The remaining holders are freed before the assertions, so they do not stay blocked
            // when the test fails.
            release.Release(workers - 1);

            Assert.True(finishedInTime);
            Assert.Equal(new[] { "a1", "b1", "a2", "b2", "a1" }, order);
        }
    }
}
