/*
 * Serializes the station state into one JSON object by appending keys in a fixed order to a single
 * StringBuilder. Text values go through JsText.Literal, and numbers are written in
 * InvariantCulture. Json computes each source item's gain once and stores it in a dictionary. That
 * dictionary is then used to sort the items and to write their g1/gs fields. The label object is
 * built once per language and kept in static fields for later calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NeighborBasket.Core;

/// <summary>Builds the station picture as JSON, handed to the app page in the browser.</summary>
public static class StationView
{
    /// <summary>
    /// Cached label JSON for each language: null until Labels first asks for that language, then
    /// reused on every later call.
    /// </summary>
    static string englishLabels;
    static string chineseLabels;

    /// <summary>
    /// The whole picture: the day, the card rows, the plan and its picks, the basket's grid and
    /// weight, what is already in the basket, the places, every source item with its gain, and
    /// the page's labels.
    /// </summary>
    public static string Json(StationData data, BasketWish wish, NeedState need, Tracker tracker,
                              string troubleName, FillResult plan, int warnHours, bool isChinese)
    {
        // The wanted set is computed once here and shared by the basket items, the source items
        // and the sort, so all three use the same rule.
        ISet<int> wanted = Wanted(wish);
        // The categories already in the basket; this set goes to FillPlan.ItemGain along with
        // every source item.
        HashSet<int> categoriesInBasket = data.InBasket.Select(item => item.Category).ToHashSet();
        StringBuilder json = new StringBuilder("{");
        // When there is no active need, the value is the empty string, not a missing key, so the
        // page always finds "day".
        json.Append("\"day\":").Append(JsText.Literal(
            need is not null && need.IsActive ? Texts.AppDay.Say(isChinese, need.Day) : ""));
        json.Append(",\"rows\":[")
            .Append(string.Join(",", CardView.Rows(need, tracker, troubleName, warnHours, isChinese)
                                            .Select(CardView.RowJson)))
            .Append(']');
        json.Append(",\"plan\":").Append(JsText.Literal(plan is null
            ? "" : CardView.PlanText(plan, isChinese)));
        // When there is no plan, gain is 0 and picks is an empty array, so these keys keep their
        // types.
        json.Append(",\"gain\":").Append(plan?.Gain ?? 0);
        json.Append(",\"picks\":[")
            .Append(string.Join(",", (plan?.Picks ?? new Pick[0]).Select(pick =>
                "{\"id\":" + pick.Item.ItemId + ",\"x\":" + pick.X + ",\"y\":" + pick.Y + ",\"q\":" + pick.Item.Count + "}")))
            .Append(']');
        json.Append(",\"away\":").Append(wish.IsAway ? "true" : "false");
        json.Append(",\"dying\":").Append(wish.IsDying ? "true" : "false");
        json.Append(",\"cols\":").Append(data.Cols);
        json.Append(",\"gridRows\":").Append(data.Rows);
        // Weights go through Number so that an infinite or NaN float never reaches the JSON, which
        // has no literal for either.
        json.Append(",\"max\":").Append(Number(data.MaxWeight));
        json.Append(",\"used\":").Append(Number(data.UsedWeight));
        json.Append(",\"bag\":").Append(data.BagId);
        json.Append(",\"basket\":[");
        // Basket items get no gain and are marked as in the basket, so only they can carry the
        // "br" flag; index > 0 adds the separating comma.
        for (int index = 0; index < data.InBasket.Count; index++)
            ItemJson(json, index > 0, data.InBasket[index], wanted, true, null);
        json.Append(']');
        json.Append(",\"places\":[")
            .Append(string.Join(",", data.Places.Select(place =>
                "{\"id\":" + place.Id + ",\"name\":" + JsText.Literal(place.Name) + "}")))
            .Append(']');
        // A null gain, for a dying wish or a forbidden item, means no g1/gs keys are written and
        // the item sorts as 0. Because the dictionary indexer assigns, a repeated id keeps the
        // last gain computed for it.
        Dictionary<long, (double One, double Stack)?> gains = new Dictionary<long, (double One, double Stack)?>(data.Sources.Count);
        foreach (StationItem item in data.Sources)
            gains[item.Id] = wish.IsDying || item.IsForbidden
                ? null
                : FillPlan.ItemGain(item.ToCandidate(), wish, categoriesInBasket, Rates.Game);
        json.Append(",\"items\":[");
        // Tracks whether the next item needs a leading comma; the loop below follows sorted order,
        // not list order, so an index cannot be used here.
        bool isFirst = true;
        foreach (StationItem item in Ordered(data.Sources, wanted, id => gains[id]))
        {
            ItemJson(json, !isFirst, item, wanted, false, gains[item.Id]);
            isFirst = false;
        }
        json.Append(']');
        // Labels returns a finished JSON object, so it is appended raw and not quoted.
        json.Append(",\"labels\":").Append(Labels(isChinese));
        return json.Append('}').ToString();
    }

    /// <summary>
    /// Highest gain first, then wanted items, then by value, then by name (ordinal, so no culture
    /// changes the order) and finally by id.
    /// </summary>
    public static IEnumerable<StationItem> Ordered(IEnumerable<StationItem> items, ISet<int> wanted,
                                                   System.Func<long, (double One, double Stack)?> gainOf = null) =>
        items.OrderByDescending(item => gainOf?.Invoke(item.Id)?.One ?? 0)
             .ThenByDescending(item => gainOf?.Invoke(item.Id)?.Stack ?? 0)
             .ThenByDescending(item => wanted.Contains(item.Category) && !item.IsForbidden)
             .ThenByDescending(item => item.Value)
             .ThenBy(item => item.Name, System.StringComparer.Ordinal)
             .ThenBy(item => item.Id);

    /// <summary>The categories a basket's page reads as wanted.</summary>
    public static ISet<int> Wanted(BasketWish wish)
    {
        HashSet<int> wanted = new HashSet<int>();
        // An inactive or dying wish has no wanted categories, so every item's "wanted" flag is
        // false.
        if (!wish.IsActive || wish.IsDying) return wanted;
        // The crisis category counts even while the wish is pending; the regular categories count
        // only once it is no longer pending.
        if (wish.CrisisCategory is int crisis) wanted.Add(crisis);
        if (!wish.IsPending) wanted.UnionWith(wish.Categories);
        return wanted;
    }

    /// <summary>
    /// Writes one item object. The keys are short, and the page reads them by these exact names.
    /// </summary>
    static void ItemJson(StringBuilder json, bool isAfterAnother, StationItem item,
                         ISet<int> wanted, bool isInBasket, (double One, double Stack)? gain)
    {
        if (isAfterAnother) json.Append(',');
        json.Append("{\"id\":").Append(item.Id);
        json.Append(",\"owner\":").Append(item.OwnerId);
        json.Append(",\"cfg\":").Append(item.ConfigId);
        json.Append(",\"n\":").Append(JsText.Literal(item.Name));
        json.Append(",\"ic\":").Append(JsText.Literal(item.Icon));
        json.Append(",\"q\":").Append(item.Count);
        json.Append(",\"kg\":").Append(item.Weight);
        json.Append(",\"w\":").Append(item.Width);
        json.Append(",\"h\":").Append(item.Height);
        // A forbidden item is never flagged wanted, even when its category matches; Ordered uses
        // the same rule.
        json.Append(",\"wanted\":").Append(wanted.Contains(item.Category) && !item.IsForbidden ? "true" : "false");
        json.Append(",\"no\":").Append(item.IsForbidden ? "true" : "false");
        // This pattern matches only when a gain is present. Each part is formatted by Gain, for
        // example 3.14 gives "3.1", 2.0 gives "2" and 12.6 gives "13".
        if (gain is (double one, double stack))
            json.Append(",\"g1\":").Append(Gain(one)).Append(",\"gs\":").Append(Gain(stack));
        json.Append(",\"x\":").Append(item.X).Append(",\"y\":").Append(item.Y);
        // Breaks: only sent for an item already in the basket.
        if (isInBasket && item.Breaks) json.Append(",\"br\":true");
        json.Append('}');
    }

    /// <summary>
    /// A gain as the page shows it: one decimal below 10, whole above, always in InvariantCulture
    /// so a decimal comma never slips into the JSON.
    /// </summary>
    public static string Gain(double value) =>
        value.ToString(value < 10 ? "0.#" : "0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to three decimals with no trailing zeros, for example 2.5f gives "2.5" and 40f gives
    /// "40"; infinity and NaN become "0".
    /// </summary>
    static string Number(float value) => float.IsInfinity(value) || float.IsNaN(value) ? "0"
        : value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every phrase the page shows, flat, in a fixed key order, built once per language and cached.
    /// </summary>
    public static string Labels(bool isChinese)
    {
        // ??= builds the string on the first call for each language and returns the stored copy
        // afterwards.
        if (!isChinese) return englishLabels ??= BuildLabels(false);
        return chineseLabels ??= BuildLabels(true);
    }

    /// <summary>
    /// The order of the array sets the key order in the output. Each Phrase is reduced to one
    /// language by Pick, with no placeholders filled in.
    /// </summary>
    static string BuildLabels(bool isChinese)
    {
        (string Key, Phrase Phrase)[] pairs =
        {
            ("title", Texts.AppTitle), ("station", Texts.StationButton), ("game", Texts.GameScreen),
            ("takeFrom", Texts.TakeFrom), ("takeFromSub", Texts.TakeFromSub),
            ("allStorage", Texts.AllStorage), ("storage", Texts.StorageGroup), ("onYou", Texts.OnYou),
            ("bag", Texts.YourBag), ("sheWants", Texts.SheWants), ("everything", Texts.Everything),
            ("search", Texts.Search), ("wanted", Texts.WantedTag),
            ("nothing", Texts.NothingHere), ("nothingWanted", Texts.NothingWanted), ("addHint", Texts.AddHint),
            ("basket", Texts.BasketTitle), ("cells", Texts.Cells), ("takeHint", Texts.TakeHint),
            ("weight", Texts.WeightLabel), ("kgFree", Texts.KgFree),
            ("progress", Texts.AppProgress), ("ifSent", Texts.IfSent),
            ("send", Texts.SendButton), ("nextDoor", Texts.NextDoor),
            ("fill", Texts.FillButton), ("fillTitle", Texts.FillTitle),
            ("putAway", Texts.PutAwayButton), ("putAwayTitle", Texts.PutAwayTitle),
            ("callBack", Texts.CallBackButton), ("callBackTitle", Texts.CallBackTitle),
            ("away", Texts.Away), ("each", Texts.ProgressEach), ("one", Texts.ProgressOne),
            ("toBag", Texts.TakeAllButton), ("toBagTitle", Texts.TakeAllTitle),
            ("breakDown", Texts.BreakButton), ("breakDownTitle", Texts.BreakTitle),
        };
        // Keys and values both go through JsText.Literal, so any quote inside a phrase is escaped
        // like every other string in the page's JSON.
        return "{" + string.Join(",", pairs.Select(label =>
            JsText.Literal(label.Key) + ":" + JsText.Literal(label.Phrase.Pick(isChinese)))) + "}";
    }
}
