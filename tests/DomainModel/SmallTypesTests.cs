using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DomainModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Jaltavia.EditVoicepack.DomainModel.UpdateVoicepack;
using Jaltavia.EditVoicepack.DomainModel.WeakEvents;
using Jaltavia.EditVoicepack.ThirdPartyInstaller;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DomainModel
{
    public class SmallTypesTests
    {
        private readonly EventedList<int> relayingList = new EventedList<int>();
        private readonly List<string> relayed = new List<string>();

        [Fact]
        public void CancelationIsOneWayAndNoneNeverCancels()
        {
            var requester = new CancelationRequester();
            requester.ThrowIfCancelationRequested();

            requester.RequestCancelation();

            Assert.True(requester.IsCancelationRequested);
            Assert.Throws<OperationCanceledException>(() => requester.ThrowIfCancelationRequested());
            Assert.Same(CancelationRequester.None, CancelationRequester.None);
            Assert.False(CancelationRequester.None.IsCancelationRequested);
        }

        [Fact]
        public void AWeakSubscriptionRelaysChangesWhileItsHandlerLives()
        {
            // Only the subscription holds the handler, made on a thread that has ended; its
            // target, this test, lives on.
            var thread = new Thread(this.SubscribeRelay);
            thread.Start();
            thread.Join();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            this.relayingList.Add(5);
            this.relayingList.Remove(5);

            Assert.Equal(new[] { "Add 5 True", "Remove 5 True" }, this.relayed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SubscribeRelay()
        {
            new WeekEventSubscription<int>(this.relayingList, (sender, e) => this.relayed.Add(e.Action + " " + e.Item + " " + (sender == this.relayingList)));
        }

        [Fact]
        public void AWeakSubscriptionLetsGoOfACollectedHandler()
        {
            var list = new EventedList<int>();
            var thread = new Thread(() => Subscribe(list));
            thread.Start();
            thread.Join();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            list.Add(1);

            Assert.Null(list.ListChanged);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Subscribe(EventedList<int> list)
        {
            var target = new List<int>();
            new WeekEventSubscription<int>(list, (sender, e) => target.Add(e.Item));
        }

        [Fact]
        public void VariationsSortBySemitonesAndShowTwoDecimalsInAnyCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var variations = new List<UpdateVoicepackVariation>
                {
                    new UpdateVoicepackVariation(1.5f, true, false),
                    new UpdateVoicepackVariation(-2f, false, true),
                    new UpdateVoicepackVariation(0.25f, true, true),
                };

                variations.Sort();

                Assert.Equal(new[] { "-2.00", "0.25", "1.50" }, variations.Select(v => v.ToString()));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AnUpdateCountsAsCanceledOnlyThroughAWrappedCancelation()
        {
            var succeeded = new VoicepackUpdateCompletedEventArgs(null);
            var canceled = new VoicepackUpdateCompletedEventArgs(new Exception("update", new OperationCanceledException()));
            var direct = new VoicepackUpdateCompletedEventArgs(new OperationCanceledException());

            Assert.Equal(new[] { true, false }, new[] { succeeded.Success, succeeded.WasCanceled });
            Assert.Equal(new[] { false, true }, new[] { canceled.Success, canceled.WasCanceled });
            Assert.Equal(new[] { false, false }, new[] { direct.Success, direct.WasCanceled });
        }

        [Fact]
        public void KeysAreEqualOnlyWhenTextAndContentIdentifierAre()
        {
            var key = new StringAndGvpContentIdentifierKey("intro", GvpContentIdentifier.Fsx);
            var errors = new Dictionary<StringAndGvpContentIdentifierKey, string> { { key, "error" } };

            Assert.Equal("error", errors[new StringAndGvpContentIdentifierKey("intro", GvpContentIdentifier.Fsx)]);
            Assert.False(key.Equals(new StringAndGvpContentIdentifierKey("intro", GvpContentIdentifier.Fsw)));
            Assert.False(key.Equals(new StringAndGvpContentIdentifierKey("INTRO", GvpContentIdentifier.Fsx)));
            Assert.False(key.Equals("intro"));
        }
    }
}
