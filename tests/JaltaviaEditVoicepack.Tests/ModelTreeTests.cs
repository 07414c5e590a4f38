/*
 * Tests the in-memory model tree: how a modification's IsIncluded follows its own Inclusion and
 * the groups that hold it, the order and timing of EventedList events, how markers are clamped
 * into spliced audio, and which keys ModificationGroupMonitor reports. A group joins the tree by
 * being given its parent in the constructor. A modification can be in several groups'
 * Modifications lists at once.
 */
using System.Collections.Generic;
using Jaltavia.EditVoicepack.DataModel;
using Jaltavia.EditVoicepack.DataModel.Collections;
using Jaltavia.EditVoicepack.DataModel.Gvp;
using Jaltavia.EditVoicepack.DomainModel.FlightSimulatorDefinitions;
using Xunit;

namespace Jaltavia.EditVoicepack.Tests
{
    public class ModelTreeTests
    {
        [Fact]
        public void Inclusion_OfModificationInTwoGroups_FollowsAnyIncludedGroupUnlessItsOwnChoice()
        {
            var root = new Group(GvpContentIdentifier.FS9);
            var enabled = new Group("Enabled", root) { Inclusion = Inclusion.Enabled };
            var inner = new Group("Inner", enabled);
            var disabled = new Group("Disabled", root) { Inclusion = Inclusion.Disabled };
            var modification = new Modification(ModificationType.Telephony, "SPEEDBIRD", null, GvpContentIdentifier.FS9) { Inclusion = Inclusion.NotIncluded };
            inner.Modifications.Add(modification);
            disabled.Modifications.Add(modification);
            var raised = new List<object>();
            foreach (var item in new MyItem[] { enabled, inner, disabled, modification })
            {
                item.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(MyItem.IsIncluded)) raised.Add(s); };
            }

            // The modification is NotIncluded itself, so it follows its groups. The Enabled branch
            // includes it even though it is also in the Disabled group.
            Assert.True(modification.IsIncluded);
            enabled.Inclusion = Inclusion.Disabled;
            // Disabling the outer group raises IsIncluded changes down the tree, parent first: the
            // group, then its child group, then the modification.
            Assert.Equal(new object[] { enabled, inner, modification }, raised);
            Assert.False(inner.IsIncluded);
            Assert.False(modification.IsIncluded);
            disabled.Inclusion = Inclusion.NotIncluded;
            // With the Disabled group now NotIncluded, the modification counts as included again
            // through that group.
            Assert.True(modification.IsIncluded);
            modification.Inclusion = Inclusion.Disabled;
            // The modification's own Disabled choice wins over any group that would include it.
            Assert.False(modification.IsIncluded);
            root.Groups.Remove(disabled);
            modification.Inclusion = Inclusion.NotIncluded;
            // After the group that still included it is removed, only the disabled Enabled branch
            // is left, so NotIncluded leaves the modification excluded.
            Assert.False(modification.IsIncluded);
        }

        [Fact]
        public void EventedList_RaisesOneEventPerElementAfterTheChange()
        {
            var list = new EventedList<string>();
            var events = new List<string>();
            // Each event also records Contains and Count, to show whether the handler sees the
            // list before or after the change.
            list.ListChanged += (s, e) => events.Add($"{e.Action} {e.Item} {e.Index} {list.Contains(e.Item)} {list.Count}");

            list.AddRange(new[] { "a", "b" });
            list.Clear();

            // Events come after each change, one per element. Clear removes from the last element
            // to the first, so "b" goes before "a".
            Assert.Equal(new[] { "Insert a 0 True 1", "Insert b 1 True 2", "Remove b 1 False 1", "Remove a 0 False 0" }, events);
        }

        [Fact]
        public void EventedList_MayChangeWhileEnumerated()
        {
            var root = new Group(GvpContentIdentifier.FS9);
            new Group("A", root);
            new Group("B", root);

            // Removing from root.Groups inside its own foreach must not throw, and both groups
            // must still be visited and removed.
            foreach (var group in root.Groups)
            {
                root.Groups.Remove(group);
            }

            Assert.Empty(root.Groups);
        }

        [Fact]
        public void CoerceMarkerPositions_MovesMarkersIntoTheSplicedAudio()
        {
            var modification = new Modification(ModificationType.Phraseology, "AGNT_AC_IFR_CLEARANCE", null, GvpContentIdentifier.FS9);
            // ROUTE covers samples 0 to 100 and POINT covers 50 to 80, so the spliced audio is 100
            // + 30 = 130 samples long.
            modification.GetSoundSegments(1).Add(new SoundSegment("ROUTE", 0, "h") { SampleEnd = 100 });
            modification.GetSoundSegments(1).Add(new SoundSegment("POINT", 0, "h") { SampleStart = 50, SampleEnd = 80 });
            var markers = modification.GetWaveMarkers(1);
            var early = new WaveMarker(-5, "route", markers);
            var inside = new WaveMarker(60, "callsign", markers);
            var late = new WaveMarker(500, "squawk_new", markers);

            modification.CoerceMarkerPositions(1);

            // Positions are clamped to 0..129: -5 becomes 0, 60 stays where it is, and 500 becomes
            // 129, the last sample of the 130.
            Assert.Equal(new[] { 0, 60, 129 }, new[] { early.Position, inside.Position, late.Position });
        }

        [Fact]
        public void ModificationGroupMonitor_RaisesAddForAKeysFirstModificationAndRemoveForItsLast()
        {
            var storage = new DataStorage(new GvpHandler(StandIn.Voicepack, GvpContentIdentifier.FS9), AtcPhraseologyVariant.LeaveUnchanged);
            var group = new Group("Telephony Designators", storage);
            var first = new Modification(ModificationType.Telephony, "DELTA", storage, GvpContentIdentifier.FS9);
            var second = new Modification(ModificationType.Telephony, "DELTA", storage, GvpContentIdentifier.FS9);
            group.Modifications.Add(first);
            // The monitor starts while DELTA already has one modification, so that key gives no
            // event.
            using var monitor = new IncludedMonitor(storage);
            var events = new List<string>();
            monitor.List.ListChanged += (s, e) => events.Add($"{e.Action} {e.Item.Key}");

            group.Modifications.Add(second);
            first.Identifier = "UNITED";
            second.Inclusion = Inclusion.Disabled;
            storage.Groups.Remove(group);

            // A second DELTA adds nothing. Renaming the first to UNITED inserts the new key.
            // Disabling the last DELTA removes that key. Removing the group removes UNITED.
            // FullIdentifier puts "AIRLINE " in front of telephony identifiers.
            Assert.Equal(new[] { "Insert AIRLINE UNITED", "Remove AIRLINE DELTA", "Remove AIRLINE UNITED" }, events);
        }

        /// <summary>
        /// Counts only included modifications and keys them by FullIdentifier, so a key is present
        /// while at least one included modification has it.
        /// </summary>
        private class IncludedMonitor : ModificationGroupMonitor<string>
        {
            public IncludedMonitor(DataStorage storage) : base(storage)
            {
                InitializeBase();
            }

            protected override bool IsIncluded(Modification mod) => mod.IsIncluded;

            protected override string GetGroupKey(Modification mod) => mod.FullIdentifier;
        }
    }
}
