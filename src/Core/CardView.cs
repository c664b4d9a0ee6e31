/*
 * Builds the lines of the neighbour's status card from a need state and a rescue tracker, plus the
 * text describing what a planned feed would do. Rows returns only a placeholder when no need is
 * active. Otherwise it returns the condition row from Condition first, then optional satiety,
 * trouble, streak and progress rows, always in that order. Tones "warn" and "bad" come from
 * comparing hours left against warnHours. RowJson turns one row into a JSON object with label,
 * value, tone and tier fields.
 */
namespace NeighborBasket.Core;

public static class CardView
{
    /// <summary>
    /// Tone and Tier default to empty; Condition fills Tier only when the neighbour is not
    /// struggling.
    /// </summary>
    public sealed record CardRow(string Label, string Value, string Tone = "", string Tier = "");

    /// <summary>The character card's lines for the current need state and rescue tracker.</summary>
    public static IEnumerable<CardRow> Rows(NeedState need, Tracker tracker, string troubleName, int warnHours, bool isChinese)
    {
        // 【角色卡片内容】= 状态行 + 饱食度 + 当前麻烦 + 连续投食 + 救助进度。
        //   没有进入求助状态时只显示一个占位行。
        // A null or inactive need ends the sequence after one placeholder row with an empty value.
        if (need == null || !need.IsActive)
        {
            yield return new CardRow(Texts.AppNoRescue.Pick(isChinese), "");
            yield break;
        }

        // 状态行：濒危 → 挣扎倒计时 → 紧急程度与下降计时。
        yield return Condition(need, warnHours, isChinese);

        // Satiety shows only while struggling (state 1) with a positive minimum; the upper figure
        // is clamped up to the minimum, e.g. min 40 and high 30 shows 40 and 40.
        if (need.StruggleState == 1 && need.SatietyMin > 0)
        {
            yield return new CardRow(Texts.CardSatiety.Pick(isChinese),
                Texts.CardSatietyValue.Say(isChinese, need.SatietyMin, Math.Max(need.SatietyMin, need.SatietyHigh)), "warn");
        }

        if (need.HasCrisis && need.CrisisDeadlineDay >= 0)
        {
            var hours = Warnings.HoursToCrisis(need);
            // A blank or whitespace trouble name falls back to the generic trouble label.
            var name = string.IsNullOrWhiteSpace(troubleName) ? Texts.CardTrouble.Pick(isChinese)
                : Texts.CardTroubleOf.Say(isChinese, troubleName);
            yield return new CardRow(name, Texts.CardDue.Say(isChinese, hours),
                hours <= warnHours ? "bad" : "warn");
        }

        // 连续投食：连续天数，以及今天是否已投食
        if (need.StreakDays > 0)
        {
            // Consecutive days count only if the last send was today or yesterday; e.g. Day 10
            // with LastSendDay 8 shows 0.
            var consecutive = need.LastSendDay >= 0 && need.LastSendDay >= need.Day - 1
                ? need.ConsecutiveSendDays : 0;
            bool sentToday = need.LastSendDay == need.Day;
            var streak = (sentToday ? Texts.CardStreakSent : Texts.CardStreakToday)
                .Say(isChinese, consecutive, need.StreakDays);
            // Warns when an existing run would break because today has not been fed yet.
            yield return new CardRow(Texts.AppStreak.Pick(isChinese), streak,
                !sentToday && consecutive >= 1 ? "warn" : "");
        }

        if (tracker != null)
        {
            // 【救助进度】一行：进度 / 上限、好感、结局阈值
            yield return new CardRow(Texts.AppProgress.Pick(isChinese),
                Texts.CardProgressValue.Say(isChinese, tracker.Progress, tracker.ProgressMax, tracker.Affinity, tracker.EndingAt));
        }
    }

    // 状态行内容
    static CardRow Condition(NeedState state, int warnHours, bool isChinese)
    {
        var labelLine = Texts.CardCondition.Pick(isChinese);
        // Struggle state 2 or higher overrides every other condition and carries no countdown.
        if (state.StruggleState >= 2)
            return new CardRow(labelLine, Texts.CardDying.Pick(isChinese), "bad");
        if (state.StruggleState == 1)
            return new CardRow(labelLine,
                Texts.CardStruggling.Say(isChinese, Warnings.HoursUntil(state.StruggleDeadlineSeconds, state.NowSeconds)),
                "bad");
        // 没在挣扎 → 紧急程度 + 下降计时（没有下降时值为空）
        var tierLine = Texts.CardTier.Say(isChinese, state.Tier);
        var drop = Warnings.DropKind(state);
        // With no upcoming drop the value is empty and only the tier label is shown.
        if (drop == null)
            return new CardRow(labelLine, "", "", tierLine);
        var hours = Warnings.HoursToDrop(state);
        // TierDrop picks the drop text; any other kind reads as time until struggling begins.
        var value = (drop == WarningKind.TierDrop ? Texts.CardDrops : Texts.CardStruggleIn).Say(isChinese, hours);
        return new CardRow(labelLine, value, hours <= warnHours ? "warn" : "", tierLine);
    }

    /// <summary>What a Feed press would do, translated. Matches FillResult.Stop/Picks.</summary>
    /// <param name="plan">        The fill planner's result.</param>
    /// <param name="isChinese">   Language flag.</param>
    public static string PlanText(FillResult plan, bool isChinese) => plan.Stop switch
    {
        FillStop.NoNeighbor => Texts.NoNeighbor.Pick(isChinese),
        FillStop.Away => Texts.Away.Pick(isChinese),
        FillStop.Pending => Texts.Pending.Pick(isChinese),
        FillStop.Full => Texts.Full.Pick(isChinese),
        FillStop.GoalMet => Texts.GoalMet.Pick(isChinese),
        FillStop.Capped => Texts.Capped.Pick(isChinese),
        _ => plan.Picks.Count == 0
            ? Texts.CardFillsNothing.Pick(isChinese)
            : plan.IsFoodOnly
                ? Texts.CardFillsFood.Say(isChinese, plan.Picks.Count)
                : Texts.CardFills.Say(isChinese, plan.Picks.Count, plan.Gain),
    };

    /// <summary>
    /// Every field passes through JsText.Literal, so values are never spliced raw into the JSON.
    /// </summary>
    internal static string RowJson(CardRow row) =>
        "{\"label\":" + JsText.Literal(row.Label) +
        ",\"value\":" + JsText.Literal(row.Value) +
        ",\"tone\":" + JsText.Literal(row.Tone) +
        ",\"tier\":" + JsText.Literal(row.Tier) + "}";
}
