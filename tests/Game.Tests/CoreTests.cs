using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using EVVONEX.Core.Collections;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.ProtoData;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using Xunit;

namespace Game.Tests
{
    /// <summary>Rules of the core types that the simulations rest on.</summary>
    public class CoreTests
    {
        [Fact]
        public void TargetingPriorityFiltersUnitTagsAndSurvivesTheProtoStream()
        {
            var priority = new ProtoAbilityTargetingPriority();
            priority.RelationTypes.Set(RelationType.Enemy, true);
            priority.Tags[1] = true;
            priority.Tags[3] = true;
            priority.ExcludedTags[31] = true;                        // the top bit of the vector
            FixedPointNumber none = ProtoAbility.cInitialTargetPriority;
            bool impossible;

            var unit = new BitVector32();
            unit.SetBits(1, 5);                                      // tags 1..5
            Assert.True(priority.PassesFilter(RelationType.Enemy, unit, none, FixedPointNumber.One, out impossible, false));
            unit[31] = true;
            Assert.False(priority.PassesFilter(RelationType.Enemy, unit, none, FixedPointNumber.One, out impossible, false));
            Assert.True(impossible);
            unit = new BitVector32();
            unit[1] = true;                                          // only one of the two required tags
            Assert.False(priority.PassesFilter(RelationType.Enemy, unit, none, FixedPointNumber.One, out impossible, false));
            Assert.False(priority.PassesFilter(RelationType.Ally, unit, none, FixedPointNumber.One, out impossible, false));
            Assert.True(impossible);

            // As ProtoAbility.Load reads it: the same bits, the same verdicts.
            var stream = new MemoryStream();
            new BinaryWriter(stream).Write(priority);
            stream.Position = 0;
            var read = new BinaryReader(stream).Read<ProtoAbilityTargetingPriority>();
            Assert.Equal(priority.Tags, read.Tags);
            Assert.Equal(priority.ExcludedTags, read.ExcludedTags);
            Assert.Equal(priority.RelationTypes, read.RelationTypes);

            // An entry with no tags is a fallback: it passes only while no priority was found.
            var fallback = new ProtoAbilityTargetingPriority { RelationTypes = read.RelationTypes };
            Assert.True(fallback.PassesFilter(RelationType.Enemy, unit, none, FixedPointNumber.One, out impossible, false));
            Assert.False(fallback.PassesFilter(RelationType.Enemy, unit, FixedPointNumber.One, FixedPointNumber.One, out impossible, false));
        }

        [Fact]
        public void AbilityFlagsParsedFromNamesSetTheBitsTheSimReads()
        {
            var ability = new ProtoAbility();
            Assert.Equal(ProtoAbility.AbilityTrigger.Invalid, ability.Trigger);   // no trigger set

            Assert.False(Parse.TryParseFlags<ProtoAbility.AbilityTrigger>("OnDeath, onspawn,, Bogus", ref ability.Triggers));
            Assert.Equal(2, ability.Triggers.Cardinality);
            Assert.Equal(ProtoAbility.AbilityTrigger.OnSpawn, ability.Trigger);  // the lowest set trigger
            Assert.False(ability.IsPersistant);
            Assert.Equal("OnSpawn,OnDeath", Parse.ToString<ProtoAbility.AbilityTrigger>(ability.Triggers));

            // Effect codes sit past the 33 effect types, above bit 31: only a 64-bit vector holds them.
            Assert.True(Parse.TryParseFlags<ProtoAbilityEffect.EffectType>("Damage", ref ability.UsedEffectTypes));
            Assert.False(ability.CantUseInDeploymentObstructions);
            Assert.True(Parse.TryParseFlags<EffectCodes>("CantUseInDeploymentObstructions", ref ability.UsedEffectTypes));
            Assert.True(ability.CantUseInDeploymentObstructions);
            Assert.Equal(new List<int> { 1, 33 }, new List<int>(ability.UsedEffectTypes.SetBitIndices));
            var narrow = new BitVector32();
            Assert.False(Parse.TryParseFlags<EffectCodes>("CantUseInDeploymentObstructions", ref narrow));
            Assert.True(narrow.IsAllClear);

            var stream = new MemoryStream();
            new BinaryWriter(stream).Write(ability.UsedEffectTypes);
            stream.Position = 0;
            Assert.Equal(ability.UsedEffectTypes, new BinaryReader(stream).Read<BitVector64>());
        }

        [Fact]
        public void TimerManagerReusesFreedSlotsAndFiresDueTimersInSlotOrder()
        {
            // Only the sim's game time (zero here) is read by the timer manager.
            var sim = (RTSSimulation)RuntimeHelpers.GetUninitializedObject(typeof(RTSBattleSim));
            var timers = new RTSTimerManager(sim);
            var fired = new List<string>();
            Action<string> fire = name => fired.Add(name);

            var a = timers.ScheduleCallback(TimeSpan.Zero, fire, "a");
            var b = timers.ScheduleCallback(TimeSpan.FromSeconds(5), fire, "b");
            var c = timers.ScheduleCallback(TimeSpan.Zero, fire, "c");
            a.Cancel();
            Assert.False(a.IsRunning);
            var d = timers.ScheduleCallback(TimeSpan.Zero, fire, "d");   // takes a's freed slot, the first
            var e = timers.ScheduleCallback(TimeSpan.Zero, fire, "e");   // appended after c
            Assert.True(timers.Contains(b) && timers.Contains(c) && timers.Contains(d) && timers.Contains(e));
            Assert.False(timers.Contains(a));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new[] { a.Id, b.Id, c.Id, d.Id, e.Id });

            timers.Update();
            Assert.Equal(new[] { "d", "c", "e" }, fired);            // slot order, up to the last live slot
            Assert.False(c.IsRunning || d.IsRunning || e.IsRunning);
            Assert.True(b.IsRunning);

            timers.ScheduleCallback(TimeSpan.Zero, fire, "f");
            timers.Update();
            Assert.Equal(new[] { "d", "c", "e", "f" }, fired);
            Assert.True(timers.Contains(b));
        }

        [Fact]
        public void UxTimerStoppedBetweenFramesIsSkippedByStopAll()
        {
            var timers = new UXTimerManager();
            var fired = new List<string>();
            UXTimer summon = timers.DelayedCall(10f, t => fired.Add("summon"));
            timers.DelayedCall(10f, t => fired.Add("other"));
            timers.Update();                                         // both wait in the list

            summon.Stop();                                           // RTSBuildModeUX stops a summon timer,
            timers.StopAll();                                        // then RTSBaseModeUX.Cleanup stops the rest
            timers.DelayedCall(0f, t => fired.Add("next"));
            timers.Update();
            Assert.Equal(new[] { "next" }, fired);
        }

        [Fact]
        public void CardStarRollFallsInTheRunningTotalOfTheWeights()
        {
            // RandomTableRoller.RollCardStar draws a roll below TotalWeight and asks for its star.
            var weights = new ProtoRandomCardStarWeights { Star1Weight = 10, Star2Weight = 30, Star4Weight = 10 };
            Assert.Equal(1, weights.GetStarForRoll(5));
            Assert.Equal(2, weights.GetStarForRoll(35));
            Assert.Equal(4, weights.GetStarForRoll(45));
        }

        [Fact]
        public void RaidableResourcesGrownToTheirCapGrowAgainWithoutError()
        {
            // OpponentBuilderData grows an opponent's collectors to the battle's time; a snapshot
            // already grown to its cap has no growth time left and is grown again.
            var t0 = new DateTime(2020, 1, 1);
            var raidable = new RaidableResources();
            raidable.SetSnapshotTime(t0);
            raidable.SetCollectorGold((FixedPointNumber)100, (FixedPointNumber)200, (FixedPointNumber)10);
            raidable.SetCollectorWood((FixedPointNumber)50, (FixedPointNumber)80, (FixedPointNumber)10);
            raidable.UpdateTo(t0.AddSeconds(20));
            raidable.UpdateTo(t0.AddSeconds(30));
            Assert.Equal((FixedPointNumber)200, raidable.Gold);
            Assert.Equal((FixedPointNumber)80, raidable.Wood);
        }

        [Fact]
        public void SquaredDistanceToACircleIsTheSquaredGapAndZeroInside()
        {
            // A 6x6 circle footprint at the origin: centre (3,3), radius 3, as range checks see a building.
            Shape circle = Shape.FromGridPositionAndFootprint(ShapeKind.Circle, new FVector2(0, 0), new FVector2(6, 6));
            Assert.Equal(4.0, ShapeDistance.SqrDistanceCenterToEdge(new FVector2(8, 3), circle).ToDouble(), 2);
            Assert.Equal(FixedPointNumber.Zero, ShapeDistance.SqrDistanceCenterToEdge(new FVector2(4, 3), circle));
        }
    }
}
