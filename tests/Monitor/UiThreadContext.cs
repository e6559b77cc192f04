using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

namespace Jaltavia.EditVoicepack.Tests.Monitor
{
    /// <summary>
    /// Runs what is sent to it on a thread of its own, as a window's context runs it on the UI
    /// thread; Send waits until it has run there.
    /// </summary>
    internal sealed class UiThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        public UiThreadContext()
        {
            this.Thread = new Thread(() =>
            {
                foreach (Action action in this.work.GetConsumingEnumerable())
                {
                    action();
                }
            });
            this.Thread.IsBackground = true;
            this.Thread.Start();
        }

        public Thread Thread { get; }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == this.Thread)
            {
                d(state);
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                this.work.Add(() =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }

                    done.Set();
                });
                done.Wait();
            }

            if (error != null)
            {
                throw new TargetInvocationException(error);
            }
        }
    }
}
