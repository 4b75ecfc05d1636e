// The rules the jobs rest on, grouped by the class that holds them.
using System.Collections.Generic;
using CyriBex.Dungeons;
using Xunit;

public class RulesTests
{
    [Fact]
    public void RefillDaysAreClampedAndDecideStampWaitRefill()
    {
        // Refill days are held between 1 and 30: 0.4 becomes 1 and 45 becomes 30.
        Assert.Equal(1, RefillRules.ClampDays(0.4f));
        Assert.Equal(30, RefillRules.ClampDays(45f));
        // With 10 days set, a stamp of -1, or a stamp of 9 with current day 5, gives Stamp.
        Assert.Equal(RefillStep.Stamp, RefillRules.Decide(-1, 5, 10));
        Assert.Equal(RefillStep.Stamp, RefillRules.Decide(9, 5, 10));
        // From stamp 3, day 12 is 9 days on and waits, while day 13 is 10 days on and refills.
        Assert.Equal(RefillStep.Wait, RefillRules.Decide(3, 12, 10));
        Assert.Equal(RefillStep.Refill, RefillRules.Decide(3, 13, 10));
    }

    [Fact]
    public void RespawnReleasesOnlyWhenDueAndClearAndArmsAheadNearPlayers()
    {
        // The first case differs from the others in its fourth flag and yields ClearStamp; with
        // that flag false, a stamp of -1 gives Stamp.
        Assert.Equal(RespawnAct.ClearStamp, RespawnRules.Step(true, true, true, true, 5, 20, 7, false, false));
        Assert.Equal(RespawnAct.Stamp, RespawnRules.Step(true, true, true, false, -1, 20, 7, false, false));
        // With a stamp of 5, a limit of 7 and day 20 the result is None, while day 12 gives
        // Release.
        Assert.Equal(RespawnAct.None, RespawnRules.Step(true, true, true, false, 15, 20, 7, false, false));
        Assert.Equal(RespawnAct.Release, RespawnRules.Step(true, true, true, false, 5, 12, 7, false, false));
        // Setting the last flag turns the same Release case into None.
        Assert.Equal(RespawnAct.None, RespawnRules.Step(true, true, true, false, 5, 12, 7, false, true));
        Assert.Equal(RespawnAct.None, RespawnRules.AheadStep(RespawnAct.Release, false, true, true, true));
        // AheadStep turns a Release into Arm only when its first flag is false and its last two
        // are false.
        Assert.Equal(RespawnAct.Arm, RespawnRules.AheadStep(RespawnAct.Release, false, true, false, false));
        Assert.Equal(RespawnAct.None, RespawnRules.AheadStep(RespawnAct.Release, true, true, false, false));
        Assert.Equal(ReleaseEnd.Restore, RespawnRules.End(true, false));
        // Guard values below 10 are raised to 10.
        Assert.Equal(10f, RespawnRules.ClampGuard(3f));
    }

    [Fact]
    public void OldSharedRespawnValuesSeedOnlyMissingNewOnes()
    {
        // Old shared values seed the new ones: respawn false sets both respawn_camps and
        // respawn_dungeons to false, and respawn_days 4 seeds respawn_dungeon_days.
        var seed = RespawnRules.MigrateConfig(new Dictionary<string, string> { ["respawn"] = "false", ["respawn_days"] = "4", ["respawn_camp_days"] = "9" });
        // respawn_camp_days is already a new key, so it is not seeded again.
        Assert.Equal(new Dictionary<string, string> { ["respawn_camps"] = "false", ["respawn_dungeons"] = "false", ["respawn_dungeon_days"] = "4" }, seed);
        // With no old keys present, nothing is seeded.
        Assert.Empty(RespawnRules.MigrateConfig(new Dictionary<string, string> { ["respawn_camp_days"] = "9" }));
    }

    [Fact]
    public void ResetScheduleCountdownAndHoldCodes()
    {
        // A start on day 30 with 10 days is due on day 40.
        Assert.Equal(40, DungeonResetRules.Start(30, 10).DueDay);
        // Adding 10 to int.MaxValue - 2 stops at int.MaxValue instead of wrapping round.
        Assert.Equal(int.MaxValue, DungeonResetRules.Start(int.MaxValue - 2, 10).DueDay);
        // Marking a record due on day 9 sets it manual and moves its due day to its start day 12,
        // and Due then holds for day 9.
        var due = DungeonResetRules.MarkDue(new DungeonRecord(12, 22, DungeonHold.None, 0), 9);
        Assert.True(due.Manual && due.DueDay == 12 && DungeonResetRules.Due(due, 9));
        // TryRead rejects both value sets below.
        Assert.False(DungeonResetRules.TryRead(1, 10, 5, 0, 0, out _));
        Assert.False(DungeonResetRules.TryRead(1, 10, 20, 11, 0, out _));
        // Hold 8 is written as the pair (1, 8) and reads back as 8; a pair whose second value is 5
        // reads as 1.
        Assert.Equal((1, 8), DungeonResetRules.WriteHold((DungeonHold)8));
        Assert.Equal(8, DungeonResetRules.ReadHold(1, 8));
        Assert.Equal(1, DungeonResetRules.ReadHold(1, 5));
        var record = new DungeonRecord(0, 10, DungeonHold.None, 0);
        // Due day 10 at day 8.25 leaves 1.75 days, which is 42 hours in DaysHours form.
        Assert.Equal((DungeonCountdown.DaysHours, 42), DungeonResetRules.Countdown(record, 8.25));
        Assert.Equal((DungeonCountdown.Day, 1), DungeonResetRules.Countdown(record, 9));
        // At 9.99 only 0.01 days, about 0.24 hours, remain, and this still reads as 1 hour.
        Assert.Equal((DungeonCountdown.Hour, 1), DungeonResetRules.Countdown(record, 9.99));
        Assert.Equal((DungeonCountdown.Due, 0), DungeonResetRules.Countdown(record, 10));
        // A NaN day gives the default countdown.
        Assert.Equal(default, DungeonResetRules.Countdown(record, double.NaN));
        Assert.Equal((DungeonCountdown.Property, 0), DungeonResetRules.Countdown(new DungeonRecord(0, 10, DungeonHold.Property, 0), 2));
        // An Away hold still counts days, 8 from day 2, while a Property hold shows no number.
        Assert.Equal((DungeonCountdown.Days, 8), DungeonResetRules.Countdown(new DungeonRecord(0, 10, DungeonHold.Away, 0), 2));
        Assert.Equal((DungeonCountdown.Empty, 0), DungeonResetRules.Countdown(new DungeonRecord(0, 10, DungeonHold.Occupied, 0), 11));
        // 42 hours is one day and 18 hours, shown as 1 d 18 h.
        Assert.Equal("1 d 18 h", DungeonResetRules.MapLine(DungeonCountdown.DaysHours, 42));
        Assert.Equal(DungeonHold.Away, DungeonResetRules.InteriorHold(DungeonHold.Pet, true, true, true));
        Assert.Equal(DungeonHold.Property, DungeonResetRules.Hold(true, true, true));
        // With its second argument false, ForDisplay shows a LooseItem hold as Occupied.
        Assert.Equal(DungeonHold.Occupied, DungeonResetRules.ForDisplay(new DungeonRecord(0, 1, DungeonHold.LooseItem, 0), false).Hold);
    }

    [Fact]
    public void AwayListsRoundTripAndPlayerIdentityConflictsAreUnknown()
    {
        var ids = new List<long> { 7, 9 };
        // A list of ids written and read back comes out as the same set.
        Assert.Equal(new HashSet<long> { 7, 9 }, DungeonOccupancyRules.ReadAway(DungeonOccupancyRules.WriteAway(ids)));
        // A bare 12-byte array reads back as UnknownPlayer alone.
        Assert.Equal(new HashSet<long> { DungeonOccupancyRules.UnknownPlayer }, DungeonOccupancyRules.ReadAway(new byte[12]));
        // Ids 0 and 5 give 5, while two different nonzero ids, 7 and 9, give UnknownPlayer.
        Assert.Equal(5, DungeonOccupancyRules.PeerPlayerId(0, 5));
        Assert.Equal(DungeonOccupancyRules.UnknownPlayer, DungeonOccupancyRules.PeerPlayerId(7, 9));
        // An UnknownPlayer entry is never cleared here, and a matching id 7 is refused when the
        // last flag is set.
        Assert.False(DungeonOccupancyRules.CanClearAway(DungeonOccupancyRules.UnknownPlayer, 0, true, false, false));
        Assert.False(DungeonOccupancyRules.CanClearAway(7, 7, true, false, true));
        Assert.True(DungeonOccupancyRules.CanClearAway(7, 7, true, false, false));
        // An infinite first value counts as UnknownAway against 100, while 50 does not.
        Assert.True(DungeonSwapRules.UnknownAway(double.PositiveInfinity, 100));
        Assert.False(DungeonSwapRules.UnknownAway(50, 100));
    }

    [Fact]
    public void GuardAndAdmissionAcceptOnlyTheRightPeersAndRelease()
    {
        // Blocks is true with only its first flag set, and false once the next two are also set.
        Assert.True(DungeonGuardRules.Blocks(true, false, false, false));
        Assert.False(DungeonGuardRules.Blocks(true, true, true, false));
        // A request with zero values is refused, and so is a reply whose values 3 and 1 differ.
        Assert.False(DungeonGuardRules.AcceptRequest(true, 0, 0));
        Assert.False(DungeonGuardRules.AcceptReply(3, 1, 5, 5));
        Assert.False(DungeonAdmissionRules.MayReserve(true, false));
        // Release with its first flag needs its last flag set and its second clear.
        Assert.False(DungeonAdmissionRules.Release(true, false, false, false));
        Assert.True(DungeonAdmissionRules.Release(true, false, false, true));
        Assert.False(DungeonAdmissionRules.Release(true, true, false, true));
        Assert.False(DungeonAdmissionRules.ExitWriteDelivered(true, true, true, 3, 4));
    }

    [Fact]
    public void SwapSeedsKeepGoodCandidatesAndFallBackToTheBest()
    {
        // With 24 as the goal, 20 is kept and 19 moves on to the next seed.
        Assert.Equal(DungeonSwapRules.SeedStep.Keep, DungeonSwapRules.AfterCandidate(20, 24, 1, false, false));
        Assert.Equal(DungeonSwapRules.SeedStep.Next, DungeonSwapRules.AfterCandidate(19, 24, 1, false, false));
        // After 4 candidates the same 19 falls back to the best one seen, 21.
        Assert.Equal(DungeonSwapRules.SeedStep.Best, DungeonSwapRules.AfterCandidate(19, 24, 4, false, false, 0, 21));
        Assert.Equal(DungeonResetStep.Abandon, DungeonSwapRules.NextStep(0, 3, false, 30));
        // The same case gives Abandon for 30 but Wait for NaN.
        Assert.Equal(DungeonResetStep.Wait, DungeonSwapRules.NextStep(0, 3, false, double.NaN));
        // 41 split in parts of at most 20 gives 3 parts.
        Assert.Equal(3, DungeonSwapRules.SplitCount(41, 20));
        var log = new List<string>();
        // Two items are retired, then the record step throws; the unrecord step runs, the restores
        // run in reverse order, the discard runs last, and the exception still reaches the caller.
        Assert.Throws<System.Exception>(() => DungeonSwapRules.Run(() => true, () => true, () => true, 2, i => log.Add("retire" + i),
            i => log.Add("restore" + i), () => throw new System.Exception(), () => log.Add("unrecord"), () => log.Add("discard")));
        Assert.Equal(new[] { "retire0", "retire1", "unrecord", "restore1", "restore0", "discard" }, log);
    }

    [Fact]
    public void RewardChestKeptOnlyInTheOutermostAllowedList()
    {
        var drops = new List<KeyValuePair<string, int>> { new("chest_hildir1", 2), new("Coins", 30), new("chest_hildir2", 1) };
        // Of the two reward chests only the first stays, cut from 2 to 1, while Coins are left
        // alone.
        DungeonRewardRules.Limit(drops, name => name, true);
        Assert.Equal(new List<KeyValuePair<string, int>> { new("chest_hildir1", 1), new("Coins", 30) }, drops);
        // Only the all-false case keeps the drop.
        Assert.False(DungeonRewardRules.Keeps(false, true, true, false));
        Assert.False(DungeonRewardRules.Keeps(true, false, true, true));
        Assert.True(DungeonRewardRules.Keeps(false, false, false, false));
    }

    [Fact]
    public void PackedRoomsAreDecodedOnlyWhenTheCountFillsTheData()
    {
        // Room data is a 4-byte count followed by RoomBytes per room; here there is room for
        // exactly two.
        var bytes = new byte[4 + 2 * DungeonLayoutRules.RoomBytes];
        bytes[0] = 2;
        Assert.Equal(2, DungeonLayoutRules.DecodeRooms(bytes, out _).Count);
        bytes[0] = 3;
        // A count of 3 asks for more than the 60 bytes present, so decoding returns null and names
        // the mismatch.
        Assert.Null(DungeonLayoutRules.DecodeRooms(bytes, out var fault));
        Assert.Equal("room count 3 in 60 bytes", fault);
        // A 10-byte block also decodes to null.
        Assert.Null(DungeonLayoutRules.DecodeRooms(new byte[10], out _));
        // With 4 rooms, rooms 0, 1 and 2 are chained, while the pair (3, 7) names an index past
        // the room count; the result is 3.
        Assert.Equal(3, DungeonLayoutRules.Reachable(4, new[] { (0, 1), (1, 2), (3, 7) }));
        // The heights 0 and 1.5 count as one floor, and 4 and 4.5 as another.
        Assert.Equal(2, DungeonLayoutRules.Floors(new[] { 0f, 1.5f, 4f, 4.5f }));
    }

    [Fact]
    public void InteriorContentsHoldsRankAndSurfaceBlocks()
    {
        // With every kind of interior content present, Grave is the hold reported.
        Assert.Equal(DungeonHold.Grave, DungeonContentsRules.InteriorContentsHold(true, true, true, true));
        Assert.Equal(DungeonHold.None, DungeonContentsRules.InteriorContentsHold(false, false, false, false));
        // RetireInterior refuses when any of its third, fifth or sixth flags is set, and allows
        // when only the last is set.
        Assert.False(DungeonContentsRules.RetireInterior(false, false, true, false, true, true, true));
        Assert.True(DungeonContentsRules.RetireInterior(false, false, false, false, false, false, true));
        Assert.Equal(DungeonHold.None, DungeonContentsRules.LooseItemHold(true, false, false, false));
        Assert.Equal(DungeonHold.Property, DungeonContentsRules.LooseItemHold(false, true, false, false));
        // With its last flag set, the same surface object is kept instead of blocking.
        Assert.Equal(DungeonContentAction.Block, DungeonContentsRules.DecideSurface(false, true, false));
        Assert.Equal(DungeonContentAction.Keep, DungeonContentsRules.DecideSurface(false, true, true));
    }

    [Fact]
    public void MapAsksAreBudgetedAndFramesChecked()
    {
        var budget = new DungeonMapRules.RequestBudget();
        // The first 24-byte ask at time 10 is spent; one at 11 is refused.
        Assert.True(budget.Spend(10f, 4 + 12 + 8));
        Assert.False(budget.Spend(11f, 4 + 12 + 8));
        // A 21-byte ask at 13 and another 24-byte ask at 14 are both refused.
        Assert.False(budget.Spend(13f, 4 + 12 + 5));
        Assert.False(budget.Spend(14f, 4 + 12 + 8));
        // With first argument 6, 8 counts as at the entrance and 8.1 does not.
        Assert.True(DungeonMapRules.AtEntrance(6, 8));
        Assert.False(DungeonMapRules.AtEntrance(6, 8.1f));
        var stream = new System.IO.MemoryStream();
        var writer = new System.IO.BinaryWriter(stream);
        // Hold 9 written with specificHolds false reads back as hold 1, with due day, user id and
        // local id unchanged.
        DungeonMapRules.WriteRecord(writer, (new DungeonRecord(3, 13, (DungeonHold)9, 0), 5L, 6u), specificHolds: false);
        // A null record is written as well, and reading it gives null.
        DungeonMapRules.WriteRecord(writer, null);
        var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(stream.ToArray()));
        var read = DungeonMapRules.ReadRecord(reader).Value;
        Assert.Equal((13, (DungeonHold)1, 5L, 6u), (read.Record.DueDay, read.Record.Hold, read.UserId, read.LocalId));
        Assert.Null(DungeonMapRules.ReadRecord(reader));
    }

    [Fact]
    public void SaveFenceDefersSavesAndReplaysOneAfterwards()
    {
        var fence = new DungeonSaveFence();
        // Before Begin any save may go ahead; after it neither kind may.
        Assert.True(fence.MaySave(false));
        fence.Begin();
        Assert.False(fence.MaySave(false));
        Assert.False(fence.MaySave(true));
        var replays = new List<bool>();
        // When the completion work throws, one synchronous save is still replayed, the exception
        // reaches the caller and the fence is no longer busy.
        Assert.Throws<System.InvalidOperationException>(() => fence.Complete(() => throw new System.InvalidOperationException(), replays.Add));
        Assert.Equal(new List<bool> { true }, replays);
        Assert.False(fence.Busy);
    }

    [Fact]
    public void MixedLayoutRanksOffersAndFitsDoorsFaceToFace()
    {
        // An excluded offer ranks as int.MaxValue, which OrderOffers then puts last.
        Assert.Equal(int.MaxValue, DungeonMixRules.Offer(true, false, true, false, true, false, 2));
        Assert.Equal(2, DungeonMixRules.Offer(false, false, false, true, false, false, 0));
        Assert.Equal(4, DungeonMixRules.Offer(false, false, true, true, false, false, 1));
        var ranks = new List<int> { 3, 0, int.MaxValue, 3, 1 };
        // Ranks are sorted ascending, the two 3s kept, and int.MaxValue last.
        DungeonMixRules.OrderOffers(ranks, rank => rank);
        Assert.Equal(new List<int> { 0, 1, 3, 3, int.MaxValue }, ranks);
        // CorridorRoom is not taken as a hallway with these values, while Bend_A is.
        Assert.False(DungeonMixRules.Hallway("CorridorRoom", 4, 12, false, false, false));
        Assert.True(DungeonMixRules.Hallway("Bend_A", 4, 12, false, false, false));
        // A terminal named hall makes a dead end, a TreasureRoom does not.
        Assert.True(DungeonMixRules.DeadEnd(1, false, DungeonMixRules.Terminal("hall", false)));
        Assert.False(DungeonMixRules.DeadEnd(1, false, DungeonMixRules.Terminal("TreasureRoom", false)));
        var port = new MixVec(0, 0, 4);
        // Attaching a piece by its port 4 units back, half-turned, onto a port 4 units ahead
        // places their doors face to face.
        DungeonMixRules.Attach(port, MixQuat.Identity, new MixVec(0, 0, -4), MixQuat.HalfTurn, out var pos, out var rot);
        var door = DungeonMixRules.PortPos(pos, rot, new MixVec(0, 0, -4));
        Assert.True(DungeonMixRules.Meets(port, DungeonMixRules.Forward(MixQuat.Identity), "door", door,
            DungeonMixRules.Forward(DungeonMixRules.PortRot(rot, MixQuat.HalfTurn)), "door"));
        // Two 8 by 4 by 8 boxes do not overlap once attached, but moving one to 6 units from the
        // other makes them overlap.
        Assert.False(DungeonMixRules.Overlaps(pos, rot, 8, 4, 8, new MixVec(0, 0, 0), MixQuat.Identity, 8, 4, 8));
        Assert.True(DungeonMixRules.Overlaps(new MixVec(0, 0, 6), rot, 8, 4, 8, new MixVec(0, 0, 0), MixQuat.Identity, 8, 4, 8));
    }

    [Fact]
    public void FrostCavesGrowByTwoUpToTheGoalAndRetryFourTimes()
    {
        // The goal grows by two, 10 becomes 12, but 30 is capped at 25 and 3 is raised to 9.
        Assert.Equal((12, 25, 9), (FrostCaveRules.Need(10), FrostCaveRules.Need(30), FrostCaveRules.Need(3)));
        // A goal of 10 needs 12 rooms, so 11 is too small.
        Assert.False(FrostCaveRules.MeetsSize(10, 11));
        Assert.True(FrostCaveRules.MeetsSize(10, 12));
        // Attempt 3 retries and attempt 4 keeps the old layout.
        Assert.Equal(FrostCaveDecision.Retry, FrostCaveRules.Decide(3, false));
        Assert.Equal(FrostCaveDecision.KeepOld, FrostCaveRules.Decide(4, false));
        // Shrine names match regardless of case, so only b is missing.
        Assert.Equal(new[] { "b" }, FrostCaveRules.MissingShrines(new[] { "A", "b" }, new[] { "a" }));
    }
}
