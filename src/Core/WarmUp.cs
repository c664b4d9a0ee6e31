/*
 * Builds a small in-memory station, wish, need state, tracker and log, then calls each pure part
 * once in English and once in Chinese, dropping every result so that only running the code
 * matters.
 */
using System.Collections.Generic;
using System.Linq;

namespace NeighborBasket.Core;

/// <summary>
/// Runs each pure corner of the mod once with typical data, with no game and no console.
/// </summary>
public static class WarmUp
{
    public static void Run()
    {
        var items = new List<StationItem>();
        for (var i = 0; i < 24; i++)
        {
            // Owners split in halves between 100 and 200, the two Place ids given below, and only
            // item 5 gets the true flag, so both owners and both flag values occur.
            items.Add(new StationItem(i + 1, i < 12 ? 100 : 200, 1000 + i, "item " + i, "", 1 + i % 4, 10 + i, 1 + i % 3, 1 + i % 2, 1 + i % 2, 1, i == 5, 0, 0, false));
        }
        var gift = new StationItem(99, 300, 2000, "gift", "", 2, 5, 1, 1, 1, 1, false, 0, 0, true);
        var data = new StationData(5, 3, 30f, 1f, new[] { gift }, items, new[] { new Place(100, ""), new Place(200, "box") }, 100);
        var wish = new BasketWish(true, false, false, false, new[] { 1, 2 }, 3, 40);
        var state = new NeedState(true, 3, 1, 0, 48, 0, 0, true, 5, 3600, 1, 1, 0, 1, 3, 10, 100);
        var tracker = new Tracker(10, 50, 20, 100, 1, 3, 2);
        var names = new Dictionary<int, string> { [1] = "food", [2] = "tools", [3] = "medicine" };

        // Only items whose OwnerId differs from data.BagId become candidates.
        var candidates = items.Where(item => item.OwnerId != data.BagId).Select(item => item.ToCandidate()).ToList();
        var held = new[] { gift.ToCandidate() };
        var basket = data.ToBasket(wish, new HashSet<int> { gift.Category });
        var limits = FillPlan.Limits(candidates, held, 30);
        var score = FillPlan.Score(held, wish, new int[0], Rates.Game);
        // One entry of each LogKind used here, so AppView formats sent, returned and said rows.
        var log = new[]
        {
            new LogEntry(LogKind.Sent, 1, 8, "item 1 x2", 5, 1),
            new LogEntry(LogKind.Returned, 2, 9, "gift x1", 0, 0),
            new LogEntry(LogKind.Said, 2, 9, "thanks", 0, 0)
        };

        // Both languages run the same calls, so both forms of every phrase these calls reach get
        // formatted.
        foreach (var isChinese in new[] { false, true })
        {
            // The Goal result is passed on to StationView and Outcome, so both of them work with a
            // computed FillResult.
            var result = FillPlan.Goal(wish, candidates, basket, Rates.Game, 80, score, true, limits);
            FillPlan.Plan(wish, candidates, basket, Rates.Game, limits);
            StationView.Json(data, wish, state, tracker, "medicine", result, 12, isChinese);
            Texts.Outcome(result, 0, names, isChinese);
            AppView.Json(state, tracker, null, 12, log, isChinese);
            HudView.Json(Warnings.Active(state, 12), isChinese);
            Warnings.Check(state, 12, new HashSet<string>());
            Print.Line(state, tracker);
            Print.Wish(wish, names);
        }
    }
}
