/*
 * Tests for SoundSegment bounds, its change events and cloning, and for how changes to a
 * modification's segment list update its Timestamp. The start must stay between zero and the end,
 * so the end has to be raised before the start. Cloning the list, deeply or shallowly, gives
 * copies whose edits do not touch the owning modification.
 */
using System;
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests.DataModel
{
    public class SoundSegmentTests
    {
        [Fact]
        public void TheStartStaysWithinZeroAndTheEnd()
        {
            // A new segment's end is below 1, so a start of 1 is refused until the end is raised.
            var segment = new SoundSegment("intro", 3, null);

            Assert.Throws<ArgumentOutOfRangeException>(() => segment.SampleStart = 1);
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.SampleEnd = -1);
            // The end is raised first; setting the start to 100 before this would throw.
            segment.SampleEnd = 2500;
            segment.SampleStart = 100;
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.SampleStart = -1);
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.SampleStart = 2501);
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.SampleEnd = 99);
            // A start equal to the end is allowed, giving an empty segment.
            segment.SampleStart = 2500;
            segment.SampleEnd = 2500;

            Assert.Equal("intro 3 (2500-2500)", segment.ToString());
        }

        [Fact]
        public void SegmentChangedIsRaisedOnlyWhenABoundChanges()
        {
            var segment = new SoundSegment("intro", 0, "hash");
            var raised = new List<string>();
            segment.SegmentChanged += (sender, e) => raised.Add(segment.SampleStart + "-" + segment.SampleEnd);
            segment.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            // Setting an unchanged value raises nothing, including the start of 0 on a new
            // segment. For each real change, PropertyChanged comes before SegmentChanged, and
            // SegmentChanged already sees the new bounds.
            segment.SampleEnd = 10;
            segment.SampleEnd = 10;
            segment.SampleStart = 0;
            segment.SampleStart = 4;
            segment.SampleStart = 4;

            Assert.Equal(new[] { "SampleEnd", "0-10", "SampleStart", "4-10" }, raised);
        }

        [Fact]
        public void ACloneOfASegmentNotStartingAtZeroKeepsItsBounds()
        {
            // The initializer sets the end before the start is moved, because the start may not
            // pass the end.
            var segment = new SoundSegment("intro", 15, "hash") { SampleEnd = 2500 };
            segment.SampleStart = 100;

            var clone = segment.Clone();

            Assert.NotSame(segment, clone);
            Assert.Equal("intro 15 (100-2500)", clone.ToString());
            Assert.Equal("hash", clone.Hash);
        }

        [Fact]
        public void SegmentListChangesStampTheModificationButChangesToItsCloneDoNot()
        {
            // The modification has no storage; only its segment list and Timestamp are used here.
            var modification = new Modification(ModificationType.Phrase, "intro", null, GvpContentIdentifier.Fsx);
            SoundSegmentCollection segments = modification.GetSoundSegments(0);
            var segment = new SoundSegment("intro", 0, null) { SampleEnd = 10 };

            // The Timestamp is reset to MinValue so that any stamp shows up as a different value.
            modification.Timestamp = DateTime.MinValue;
            segments.Add(segment);
            Assert.NotEqual(DateTime.MinValue, modification.Timestamp);

            modification.Timestamp = DateTime.MinValue;
            // A deep clone copies each segment, while a shallow clone shares the same segment
            // objects. Both still name the original modification, yet edits to them leave its
            // Timestamp alone.
            SoundSegmentCollection deep = segments.Clone(true);
            SoundSegmentCollection shallow = segments.Clone(false);
            deep.Add(new SoundSegment("outro", 1, null));
            deep.RemoveAt(0);
            shallow.Clear();

            Assert.Equal(DateTime.MinValue, modification.Timestamp);
            Assert.Same(modification, deep.Modification);
            Assert.Same(segment, segments[0]);
            Assert.Same(segment, segments.Clone(false)[0]);
            Assert.NotSame(segment, segments.Clone(true)[0]);
            Assert.Equal(segment.ToString(), segments.Clone(true)[0].ToString());

            // Removing from the modification's own list stamps it again.
            segments.RemoveAt(0);
            Assert.NotEqual(DateTime.MinValue, modification.Timestamp);
        }
    }
}
