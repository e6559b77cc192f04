/*
 * Checks how EventedList reports its changes through ListChanged, and that its read-only view
 * mirrors the list and refuses edits. Record turns each event into one "Action Item Index" string,
 * so a test can compare the whole sequence at once.
 */
using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Collections
{
    public class EventedListTests
    {
        private static List<string> Record(EventedList<string> list)
        {
            var events = new List<string>();
            // For example, adding "a" at index 0 gives "Add a 0".
            list.ListChanged += (sender, e) => events.Add(e.Action + " " + e.Item + " " + e.Index);
            return events;
        }

        [Fact]
        public void ReplaceIsToldAsRemoveThenAddAtTheSameIndex()
        {
            var list = new EventedList<string> { "a", "b" };
            var events = Record(list);

            list[1] = "c";

            Assert.Equal(new[] { "Remove b 1", "Add c 1" }, events);
            Assert.Equal(new[] { "a", "c" }, list);
        }

        [Fact]
        public void EachChangeIsToldWithTheIndexTheItemHadOrTakes()
        {
            var list = new EventedList<string>();
            var events = Record(list);

            list.Add("a");
            list.Add("c");
            list.Insert(1, "b");
            // AddRange tells each item on its own, with the index it takes: d at 3, e at 4.
            list.AddRange(new[] { "d", "e" });
            Assert.True(list.Remove("b"));
            // A failed Remove returns false and raises no event, so nothing is added to the
            // expected list.
            Assert.False(list.Remove("x"));
            list.RemoveAt(0);
            // Clear removes from the last item to the first, so each removal keeps the index the
            // item actually held: e at 2, d at 1, c at 0.
            list.Clear();

            Assert.Equal(new[]
            {
                "Add a 0", "Add c 1", "Add b 1", "Add d 3", "Add e 4", "Remove b 1", "Remove a 0",
                "Remove e 2", "Remove d 1", "Remove c 0"
            }, events);
            Assert.Empty(list);
        }

        [Fact]
        public void TheReadOnlyViewFollowsTheSourceAndRefusesChanges()
        {
            var list = new EventedList<string> { "a" };
            var view = list.AsReadOnly;
            var senders = new List<object>();
            var events = Record(view);
            // Events arrive with the view as sender, not the source list.
            view.ListChanged += (sender, e) => senders.Add(sender);

            list.Add("b");
            list.RemoveAt(0);

            Assert.Equal(new[] { "b" }, view);
            Assert.Equal(new[] { "Add b 1", "Remove a 0" }, events);
            Assert.All(senders, sender => Assert.Same(view, sender));
            // AsReadOnly hands out one cached view, and the view returns itself.
            Assert.Same(view, list.AsReadOnly);
            Assert.Same(view, view.AsReadOnly);
            Assert.True(view.IsReadOnly);
            Assert.False(list.IsReadOnly);
            Assert.Throws<NotSupportedException>(() => view.Add("c"));
            Assert.Throws<NotSupportedException>(() => view.Insert(0, "c"));
            Assert.Throws<NotSupportedException>(() => view.Remove("b"));
            Assert.Throws<NotSupportedException>(() => view.RemoveAt(0));
            Assert.Throws<NotSupportedException>(() => view[0] = "c");
            Assert.Throws<NotSupportedException>(() => view.Clear());
            Assert.Equal(new[] { "b" }, list);
        }
    }
}
