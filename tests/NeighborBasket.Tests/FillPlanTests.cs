/*
 * Tests FillPlan's Goal and Plan on small hand-built baskets and stacks. The helpers build a
 * candidate stack, a wish for the given categories, and an empty basket of 5 by 3 cells with
 * unlimited free weight unless a test says otherwise. Each test calls FillPlan directly and checks
 * the stop reason, which stacks are picked, how many items are taken from each, and which wished
 * categories are reported missing.
 */
using NeighborBasket.Core;
using Xunit;

namespace NeighborBasket.Tests;

public sealed class FillPlanTests
{
    /// <summary>
    /// Only Food comes from FillPlan; Medicine and Tools are just distinct category numbers for
    /// these tests.
    /// </summary>
    private const int Food = FillPlan.FoodCategory, Medicine = 3, Tools = 2;

    /// <summary>
    /// A config of 0 makes the stack's config equal its id, so no two stacks share a config unless
    /// one is given. Plan's dictionary at the end of the file relies on this, since its key 2 is
    /// stack 2's config.
    /// </summary>
    private static Candidate Stack(long id, int category, int value, int count = 1, int weight = 1, int config = 0) =>
        new(id, 50, config == 0 ? (int)id : config, category, value, count, false, weight, 1, 1);

    private static BasketWish Wish(params int[] categories) => new(true, false, false, false, categories, null);

    /// <summary>
    /// Free weight defaults to infinity, so weight limits a plan only where a test sets it.
    /// </summary>
    private static Basket Empty(float freeWeight = float.PositiveInfinity, int cols = 5, int rows = 3, params Cells[] taken) =>
        new(cols, rows, taken, freeWeight, Array.Empty<int>());

    [Fact]
    public void Goal_stops_when_the_basket_already_reaches_it()
    {
        var result = FillPlan.Goal(Wish(Food), [Stack(1, Food, 40)], Empty(), Rates.Game, 10, 10, true);

        Assert.Equal(FillStop.GoalMet, result.Stop);
        Assert.Empty(result.Picks);
    }

    [Fact]
    public void Goal_takes_no_more_of_a_config_than_the_fill_share_allows()
    {
        var sources = new[] { Stack(1, Food, 40, count: 10) };
        // The Limits share of 30 applied to a stack of 10 lets 3 items go, so the pick is a split
        // part of the stack.
        var limits = FillPlan.Limits(sources, [], 30);

        var result = FillPlan.Goal(Wish(Food), sources, Empty(), Rates.Game, 500, 0, true, limits);

        var pick = Assert.Single(result.Picks);
        Assert.Equal(3, pick.Item.Count);
        Assert.True(pick.IsPart);
        // A stack of 3 allows none at 30 percent: every usable stack is over the share.
        Assert.Equal(FillStop.Capped, FillPlan.Goal(Wish(Food), [Stack(2, Food, 9, count: 3)], Empty(), Rates.Game, 500, 0, true,
            FillPlan.Limits([Stack(2, Food, 9, count: 3)], [], 30)).Stop);
    }

    [Fact]
    public void Goal_splits_a_stack_only_when_it_may()
    {
        var sources = new[] { Stack(1, Food, 40, count: 10) };

        // The last flag allows splitting. With the same goal, the split run takes 1 of the 10
        // items, while the whole run takes all 10 as a single pick.
        var split = FillPlan.Goal(Wish(Food), sources, Empty(), Rates.Game, 10, 0, true);
        var whole = FillPlan.Goal(Wish(Food), sources, Empty(), Rates.Game, 10, 0, false);

        Assert.Equal((1, true), (split.Picks[0].Item.Count, split.Picks[0].IsPart));
        Assert.Equal((10, false), (whole.Picks[0].Item.Count, whole.Picks[0].IsPart));
    }

    [Fact]
    public void Goal_names_a_wished_category_nothing_at_hand_has()
    {
        // No stack holds Medicine, so Missing names it, yet the food stack is still picked.
        var result = FillPlan.Goal(Wish(Food, Medicine), [Stack(1, Food, 40)], Empty(), Rates.Game, 80, 0, true);

        Assert.Equal([Medicine], result.Missing);
        Assert.Single(result.Picks);
    }

    [Fact]
    public void Plan_for_a_dying_neighbour_packs_food_only_and_ignores_the_share()
    {
        // Tools are wished, but the dying plan takes all 4 food items and skips the more valuable
        // tool stack.
        var dying = Wish(Tools) with { IsDying = true };
        var sources = new[] { Stack(1, Food, 10, count: 4), Stack(2, Tools, 90) };

        var result = FillPlan.Plan(dying, sources, Empty(), Rates.Game, new Dictionary<int, int>());

        var pick = Assert.Single(result.Picks);
        Assert.Equal((1L, 4), (pick.Item.ItemId, pick.Item.Count));
        Assert.True(result.IsFoodOnly);
        Assert.Equal([Food], FillPlan.Plan(dying, [Stack(2, Tools, 90)], Empty(), Rates.Game).Missing);
    }

    [Fact]
    public void Plan_stays_within_the_free_cells_and_the_free_weight()
    {
        var sources = new[] { Stack(1, Food, 50, weight: 5), Stack(2, Food, 40, weight: 5), Stack(3, Tools, 30) };

        // A grid whose only cell is already taken, or a free weight of 0, stops the plan as Full.
        Assert.Equal(FillStop.Full, FillPlan.Plan(Wish(Food), sources, Empty(cols: 1, rows: 1, taken: new Cells(0, 0, 1, 1)), Rates.Game).Stop);
        Assert.Equal(FillStop.Full, FillPlan.Plan(Wish(Food), sources, Empty(freeWeight: 0), Rates.Game).Stop);
        // With 6 free weight, only one of the two weight-5 food stacks can join the weight-1 tool
        // stack (5 + 1 = 6), and the result holds stacks 1 and 3.
        var light = FillPlan.Plan(Wish(Food), sources, Empty(freeWeight: 6), Rates.Game);
        Assert.Equal([1L, 3L], light.Picks.Select(pick => pick.Item.ItemId).Order());
        // In a one-cell basket, the dictionary entry for config 2 makes stack 2 the single pick
        // instead of stack 1.
        Assert.Equal([2L], FillPlan.Plan(Wish(Food), sources, Empty(cols: 1, rows: 1), Rates.Game, new Dictionary<int, int> { [2] = 1 })
            .Picks.Select(pick => pick.Item.ItemId));
    }
}
