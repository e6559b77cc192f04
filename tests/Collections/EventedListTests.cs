using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.Collections
{
    public class EventedListTests
    {
        [Fact]
        public void ReplaceIsToldAsRemoveThenAddAtTheSameIndex()
        {
            var list = new EventedList<string> { "a", "b" };
            var events = new List<string>();
            list.ListChanged += (sender, e) => events.Add(e.Action + " " + e.Item + " " + e.Index);

            list[1] = "c";

            Assert.Equal(new[] { "Remove b 1", "Add c 1" }, events);
            Assert.Equal(new[] { "a", "c" }, list);
        }
    }
}
