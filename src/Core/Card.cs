/*
 * Turns rescue state, the tracker and the gift journal into JSON strings for the app page and the
 * warning display, with every string value passed through JsText.Literal. AppView.Json lays out
 * rows from CardView or from the tracker alone, then an optional basket row, then the newest
 * journal entries grouped by day. HudView.Json puts the first warning at the top and lists all of
 * them underneath. HookFailure recognizes hook failure messages by their leading text.
 */
using System.Globalization;
using System.Text;

namespace NeighborBasket.Core;

public sealed record Tracker(int Affinity, int EndingAt, int Progress, int ProgressMax, int Streak, int StreakDays, int StrugglesLeft);

// The app tab as JSON: the rescue's state as rows, then the journal grouped by day.
public static class AppView
{
    // How many of the latest entries the tab shows.
    public const int MaxEntries = 200;

    public static string Json(NeedState need, Tracker? tracker, string troubleName, int warnHours, IReadOnlyList<LogEntry> entries, bool isChinese, BasketState? basket = null)
    {
        StringBuilder sb = new("{");
        sb.Append("\"title\":").Append(JsText.Literal(Texts.AppTitle.Pick(isChinese)));
        sb.Append(",\"back\":").Append(JsText.Literal(Texts.AppBack.Pick(isChinese)));
        sb.Append(",\"empty\":").Append(JsText.Literal(Texts.AppEmpty.Pick(isChinese)));
        sb.Append(",\"rows\":[");
        sb.Append(string.Join(",", Rows(need, tracker, troubleName, warnHours, isChinese).Select(CardView.RowJson)));
        // The comma is written only when at least one row came before the basket row.
        if (basket is not null) sb.Append(sb[^1] == '[' ? "" : ",").Append(CardView.RowJson(BasketView.Row(basket, isChinese)));
        sb.Append("],\"days\":[");
        // Reversing puts the newest entry first, which assumes the list grows at the end; of 250
        // entries only the latest 200 are shown. GroupBy keeps the order in which days first
        // appear, so both the days and the entries within each day stay newest first.
        IEnumerable<IGrouping<int, LogEntry>> days = entries.Reverse().Take(MaxEntries).GroupBy(entry => entry.Day);
        sb.Append(string.Join(",", days.Select(day => "{\"label\":" + JsText.Literal(Texts.AppDay.Say(isChinese, day.Key)) + ",\"entries\":[" + string.Join(",", day.Select(entry => Entry(entry, isChinese))) + "]}")));
        return sb.Append("]}").ToString();
    }

    // The card's rows while a rescue is active, otherwise what the tracker alone shows.
    private static IEnumerable<CardView.CardRow> Rows(NeedState? need, Tracker? tracker, string troubleName, int warnHours, bool isChinese)
    {
        // During an active rescue the struggles row is appended after CardView's rows, and only
        // when a tracker exists.
        if (need is { IsActive: true }) { foreach (CardView.CardRow row in CardView.Rows(need, tracker, troubleName, warnHours, isChinese)) yield return row; if (tracker is not null) yield return StrugglesLeft(tracker, isChinese); }
        else if (tracker is null) { yield return new CardView.CardRow(Texts.AppNoRescue.Pick(isChinese), "", "", ""); yield break; }
        else
        {
            yield return new CardView.CardRow(Texts.AppAffinity.Pick(isChinese), Texts.AppAffinityValue.Say(isChinese, tracker.Affinity, tracker.EndingAt), "", "");
            yield return new CardView.CardRow(Texts.AppProgress.Pick(isChinese), tracker.Progress + " / " + tracker.ProgressMax, "", "");
            // The streak row is left out when the tracker counts no streak days.
            if (tracker.StreakDays > 0) yield return new CardView.CardRow(Texts.AppStreak.Pick(isChinese), tracker.Streak + " / " + tracker.StreakDays, "", "");
            yield return StrugglesLeft(tracker, isChinese);
        }
    }

    // How many tries are left, never shown below zero.
    private static CardView.CardRow StrugglesLeft(Tracker tracker, bool isChinese)
        => new(Texts.AppStrugglesLeft.Pick(isChinese), Math.Max(0, tracker.StrugglesLeft).ToString(CultureInfo.InvariantCulture), "", "");

    private static string Entry(LogEntry entry, bool isChinese)
    {
        // Any kind other than Sent or Returned gets the generic label.
        Phrase label = entry.Kind switch { LogKind.Sent => Texts.AppSent, LogKind.Returned => Texts.AppReturned, _ => Texts.AppSaid };
        // Only a sending carries gains, shown as signed numbers.
        string note = entry.Kind == LogKind.Sent ? Texts.AppGained.Say(isChinese, Signed(entry.Progress), Signed(entry.Affinity)) : "";
        string text = string.IsNullOrWhiteSpace(entry.Text) ? Texts.AppNothing.Pick(isChinese) : entry.Text;
        return "{\"kind\":" + JsText.Literal(entry.Kind.ToString().ToLowerInvariant())
            + ",\"label\":" + JsText.Literal(label.Pick(isChinese))
            + ",\"time\":" + JsText.Literal(entry.Hour.ToString("00", CultureInfo.InvariantCulture) + ":00")
            + ",\"text\":" + JsText.Literal(text)
            + ",\"note\":" + JsText.Literal(note) + "}";
    }

    /// <summary>
    /// Zero counts as a gain, so 0 gives "+0" and -3 gives "-3".
    /// </summary>
    private static string Signed(int value) => (value >= 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture);
}

public static class HookFailure
{
    // How the message of a failed hook begins.
    public const string Prefix = "could not hook";
    /// <summary>
    /// The comparison is ordinal, so the match is exact and does not depend on culture.
    /// </summary>
    public static bool Is(string message) => message.StartsWith(Prefix, StringComparison.Ordinal);
}

public static class HudView
{
    // The most urgent warning leads; every warning is listed under "all".
    // "null" hides the element.
    public static string Json(IReadOnlyList<Warning> warnings, bool isChinese, BasketState? basket = null)
    {
        string? basketJson = BasketView.HudJson(basket, isChinese);
        // With no warnings, the element holds only the basket, or is hidden when there is no
        // basket.
        if (warnings.Count == 0) return basketJson is null ? "null" : "{\"basket\":" + basketJson + "}";
        // The list is taken as already ordered by urgency; nothing here sorts it.
        Warning mostUrgent = warnings[0];
        StringBuilder sb = new StringBuilder("{\"text\":").Append(JsText.Literal(Texts.Hud(mostUrgent, isChinese)));
        sb.Append(",\"tone\":").Append(Warnings.IsSevere(mostUrgent.Kind) ? "\"bad\"" : "\"warn\"");
        // Counts the other warnings, so three warnings in all gives 2, and a single warning leaves
        // this empty.
        sb.Append(",\"more\":").Append(JsText.Literal(warnings.Count > 1 ? Texts.HudMore.Say(isChinese, warnings.Count - 1) : ""));
        sb.Append(",\"title\":").Append(JsText.Literal(Texts.HudTitle.Pick(isChinese)));
        sb.Append(",\"all\":[");
        for (int index = 0; index < warnings.Count; index++)
        {
            if (index > 0) sb.Append(',');
            // The listed entries use the Warn wording, while the lead above uses the Hud wording.
            sb.Append("{\"text\":").Append(JsText.Literal(Texts.Warn(warnings[index], isChinese))).Append(",\"tone\":").Append(Warnings.IsSevere(warnings[index].Kind) ? "\"bad\"" : "\"warn\"").Append('}');
        }
        sb.Append(']');
        if (basketJson is not null) sb.Append(",\"basket\":").Append(basketJson);
        return sb.Append('}').ToString();
    }
}
