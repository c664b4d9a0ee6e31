/*
 * Checks the plug-in's core rules directly, without a game or host, against exact expected values.
 * The warning, gift-watch and station-feed tests carry state across calls in a shown set, a watch
 * or a feed, so the order of calls is part of what they test.
 */
using NeighborBasket.Core;
using Xunit;

namespace NeighborBasket.Tests;

public sealed class WarningTests
{
    private const int Hour = 3600;

    // Tier 3 above floor 1, dropping 48 h after hour 0, read at hour 40 of day 1 (16:00).
    private static readonly NeedState Calm = new(true, 3, 1, 0, 48, 0, 0, false, -1, 40 * Hour, 1, 16);

    [Fact]
    public void A_drop_is_due_only_within_the_warning_hours()
    {
        // The drop is due at 48 h and the state is read at 40 h, leaving 8 h: with 12 warning
        // hours it shows, with 7 it does not.
        Assert.Equal((WarningKind.TierDrop, 8), Only(Warnings.Active(Calm, 12)));
        Assert.Empty(Warnings.Active(Calm, 7));
        // At tier 1 on a floor of 1 the same 8 h come as StruggleSoon; tier 2 on a floor of 2
        // gives no warning.
        Assert.Equal((WarningKind.StruggleSoon, 8), Only(Warnings.Active(Calm with { Tier = 1 }, 12)));
        Assert.Empty(Warnings.Active(Calm with { Tier = 2, TierFloor = 2 }, 12));
        Assert.Empty(Warnings.Active(Calm with { IsActive = false }, 12));
    }

    [Fact]
    public void A_struggle_replaces_the_drop_and_the_most_urgent_comes_first()
    {
        var state = Calm with
        {
            StruggleState = 1, StruggleDeadlineSeconds = 43 * Hour, SatietyMin = 10, SatietyHigh = 100,
            HasCrisis = true, CrisisDeadlineDay = 2, LastSendDay = 0, ConsecutiveSendDays = 2, StreakDays = 3,
        };

        var active = Warnings.Active(state, 12);

        // No TierDrop is listed although Calm alone gives one: the struggle takes its place.
        Assert.Equal([WarningKind.Struggle, WarningKind.CrisisDeadline, WarningKind.Streak], active.Select(warning => warning.Kind));
        // The struggle deadline of 43 h less the 40 h now leaves 3 h; A and B carry SatietyMin and
        // SatietyHigh.
        Assert.Equal((3, 10, 100), (active[0].HoursLeft, active[0].A, active[0].B));
        Assert.Equal(WarningKind.Dying, Assert.Single(Warnings.Active(Calm with { StruggleState = 2 }, 12)).Kind);
    }

    [Fact]
    public void Check_reports_each_key_once()
    {
        var shown = new HashSet<string>();

        Assert.Single(Warnings.Check(Calm, 12, shown));
        Assert.Empty(Warnings.Check(Calm, 12, shown));
        // Moving the anchor to hour 1 makes the drop due at 49 h, leaving 9 h, still within 12,
        // under a key not yet in the set.
        Assert.Single(Warnings.Check(Calm with { TierAnchorSeconds = Hour }, 12, shown));
    }

    private static (WarningKind, int) Only(IReadOnlyList<Warning> warnings)
    {
        var warning = Assert.Single(warnings);
        return (warning.Kind, warning.HoursLeft);
    }
}

public sealed class PageCommandTests
{
    /// <summary>
    /// The refused cases are a zero id, a negative id, an extra part after fill, and another mod's
    /// name; each comes back as Unknown holding the whole message.
    /// </summary>
    public static TheoryData<string, PageCommand> Messages => new()
    {
        { "slmod|neighborbasket|add|5|all", new PageCommand.Add(5, true) },
        { "slmod|neighborbasket|take|12", new PageCommand.Take(12) },
        { "slmod|neighborbasket|focus|0", new PageCommand.Focus(false) },
        { "slmod|neighborbasket|fillmax", new PageCommand.Fill(true) },
        { "slmod|neighborbasket|add|0|one", new PageCommand.Unknown("slmod|neighborbasket|add|0|one") },
        { "slmod|neighborbasket|add|-3|all", new PageCommand.Unknown("slmod|neighborbasket|add|-3|all") },
        { "slmod|neighborbasket|fill|x", new PageCommand.Unknown("slmod|neighborbasket|fill|x") },
        { "slmod|other|fill", new PageCommand.Unknown("slmod|other|fill") },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Parse_reads_each_command_and_refuses_the_rest(string message, PageCommand expected) =>
        Assert.Equal(expected, PageCommand.Parse(message));
}

public sealed class JournalTests
{
    [Fact]
    public void A_line_reads_back_as_the_entry_it_was_written_from()
    {
        // The text holds a tab, a backslash and a line break, which must survive a tab-separated,
        // one-line format.
        var entry = new LogEntry(LogKind.Sent, 12, 7, "Tomato x1\tBandage\\x2\nend", -3, 2);

        Assert.Equal(entry, LogEntry.Parse(entry.ToLine()));
        Assert.Single(entry.ToLine().Split('\n'));
    }

    [Theory]
    [InlineData("Sent\t1\t2\t3\t4")]
    [InlineData("7\t1\t2\t3\t4\ttext")]
    [InlineData("Sent\t1 \t2\t3\t4\ttext")]
    public void A_line_it_did_not_write_is_refused(string? line) => Assert.Null(LogEntry.Parse(line));

    [Fact]
    public void The_watch_logs_a_send_with_its_gains_and_then_the_return()
    {
        var watch = new GiftWatch();
        Assert.Empty(watch.See(new BasketLook(false, "Tomato x1", 10, 5, 3, 8)));
        Assert.Empty(watch.See(new BasketLook(true, "", 10, 5, 3, 9)));

        // The send is logged on the third look, with the changes of the third and fourth values
        // (22 − 10 = 12, 4 − 5 = −1), the day and hour of the first away look, and the contents
        // last seen at home.
        var sent = Assert.Single(watch.See(new BasketLook(true, "", 22, 4, 3, 10)));
        Assert.Equal(new LogEntry(LogKind.Sent, 3, 9, "Tomato x1", 12, -1), sent);
        // Back home with Radio x1 at hour 6 logs nothing; the next home look at hour 7 logs the
        // return with that look's time.
        Assert.Empty(watch.See(new BasketLook(false, "Radio x1", 22, 4, 4, 6)));
        Assert.Equal(new LogEntry(LogKind.Returned, 4, 7, "Radio x1"), Assert.Single(watch.See(new BasketLook(false, "Radio x1", 22, 4, 4, 7))));
    }

    [Fact]
    public void No_return_is_logged_when_the_basket_is_away_again_by_the_next_look()
    {
        var watch = new GiftWatch();
        watch.See(new BasketLook(true, "", 0, 0, 1, 1));
        watch.See(new BasketLook(false, "Radio x1", 0, 0, 1, 2));

        Assert.Empty(watch.See(new BasketLook(true, "", 0, 0, 1, 3)));
    }
}

public sealed class StationFeedTests
{
    [Fact]
    public void The_same_station_is_sent_once_unless_asked_for_fresh_or_forgotten()
    {
        // The same payload and number go out once and then give null; IsUnchanged replays the last
        // payload only when fresh is asked for, and a new number or Forget counts as a change.
        var feed = new StationFeed();
        Assert.Equal("a", feed.Next("a", false, 1));

        Assert.Null(feed.Next("a", false, 1));
        Assert.True(feed.IsUnchanged(1, false, out var none));
        Assert.Null(none);
        Assert.True(feed.IsUnchanged(1, true, out var replay));
        Assert.Equal("a", replay);
        Assert.False(feed.IsUnchanged(2, false, out _));
        Assert.Equal("a", feed.Next("a", true, 1));
        feed.Forget();
        Assert.False(feed.IsUnchanged(1, true, out _));
        Assert.Equal("a", feed.Next("a", false, 1));
    }
}

public sealed class OutcomeTests
{
    private static readonly Dictionary<int, string> Names = new() { [1] = "food" };
    private static readonly Pick Picked = new(new Candidate(1, 2, 3, 1, 10, 1, false, 1, 1, 1), 0, 0);

    [Fact]
    public void A_stop_says_its_own_sentence()
    {
        Assert.Equal(Texts.Capped.En, Texts.Outcome(new FillResult([], [], FillStop.Capped, false), 0, Names, false));
        Assert.Equal(Texts.Full.En, Texts.Outcome(new FillResult([], [], FillStop.NothingPacks, false), 0, Names, false));
    }

    [Fact]
    public void A_fill_says_what_went_in_what_did_not_and_what_is_missing()
    {
        var result = new FillResult([Picked, Picked, Picked], [1, 7], FillStop.None, false, 45);

        // Three picks with one that failed to move make "Put 2"; missing kind 1 is named food from
        // Names, and 7, which has no name, shows as #7.
        Assert.Equal("Put 2 in the basket, about +45 progress. 1 could not be moved. Nothing in home storage for: food, #7.",
            Texts.Outcome(result, 1, Names, false));
        // In the food-only form with no failures all three picks count, progress is left out, and
        // the missing list shows only the named food.
        Assert.Equal("Put 3 food in the basket. Nothing in home storage for: food.",
            Texts.Outcome(result with { IsFoodOnly = true }, 0, Names, false));
    }
}

public sealed class SmallRuleTests
{
    private static readonly UseInfo Radio = new(false, 7001, false, false, [Breakdown.MaterialCategory, Breakdown.MaterialCategory]);

    [Fact]
    public void Only_a_single_item_that_gives_fixed_raw_materials_alone_breaks_down()
    {
        Assert.True(Breakdown.IsBreakable(Radio));
        Assert.False(Breakdown.IsBreakable(null!));
        Assert.False(Breakdown.IsBreakable(Radio with { StackLimit = 5 }));
        Assert.False(Breakdown.IsBreakable(Radio with { IsRandom = true }));
        Assert.False(Breakdown.IsBreakable(Radio with { HasOtherEffect = true }));
        Assert.False(Breakdown.IsBreakable(Radio with { OutputCategories = [Breakdown.MaterialCategory, 1] }));
        Assert.False(Breakdown.IsBreakable(Radio with { OutputCategories = [] }));
    }

    [Fact]
    public void Unit_steps_follow_what_is_left_and_stop_at_the_first_refusal()
    {
        var asked = new List<long>();
        // Move calls the step with the start id, then with each next id it returns, for as many
        // units as asked: 10, 11 and 12 for three.
        Assert.Equal(3, UnitSteps.Move(10, 3, id => { asked.Add(id); return new UnitStep(true, id + 1); }));
        Assert.Equal([10L, 11L, 12L], asked);
        // A null next id ends the walk after the unit from 11, so 2 of 5 are moved.
        Assert.Equal(2, UnitSteps.Move(10, 5, id => new UnitStep(true, id < 11 ? id + 1 : null)));
        Assert.Equal(1, UnitSteps.Move(10, 5, id => new UnitStep(id == 10, 11)));
        Assert.Equal(0, UnitSteps.Move(10, 0, _ => throw new InvalidOperationException()));
    }

    [Fact]
    public void A_fill_waits_until_what_was_placed_is_held_or_the_deadline_passes()
    {
        var held = new HashSet<long> { 1, 2 };
        Assert.True(FillWait.IsDone([1, 2], held, 1f, 2f));
        Assert.False(FillWait.IsDone([1, 3], held, 1f, 2f));
        // Done when every placed id is held, or once the time reaches the deadline: 3 is missing
        // at 1 of 2, but at 2 the wait is done.
        Assert.True(FillWait.IsDone([1, 3], held, 2f, 2f));
    }
}
