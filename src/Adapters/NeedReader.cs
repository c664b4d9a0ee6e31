/*
 * Builds one snapshot of the active rescue from the battle world. It reads the clock first, then
 * takes whichever of the two rescue managers reports an active rescue, hers first. Each manager's
 * counters and its settings, looked up under that manager's prefix, go into a NeedState and a
 * Tracker, which are returned together as a LineRead. Satiety uses the same choice of manager to
 * score a list of basket items. Both methods return null when the world is missing or no rescue is
 * active; Read also returns null when the clock is missing.
 */
using System.Collections.Generic;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using NeighborBasket.Core;

namespace NeighborBasket.Adapters;

// The life the rescue gave her and what it is working towards. Both counters live on her manager.
// Exactly one of her and the boy's is read, whichever rescue is active.
internal static partial class NeedReader
{
    /// <summary>
    /// The same setting name under each prefix gives each rescue its own tuning.
    /// </summary>
    private const string GirlPrefix = "Neighbor_";
    private const string BoyPrefix = "Companion_";

    // The game's own table of its global settings, with a key table for each prefix.
    private static Il2CppSystem.Collections.Generic.Dictionary<string, Config_GlobalSetting>? _table;
    private static readonly Dictionary<string, Config_GlobalSetting> Rows = [];
    private static readonly Dictionary<string, string> GirlKeys = [];
    private static readonly Dictionary<string, string> BoyKeys = [];

    public static LineRead? Read()
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var time = world?._GameTimeManager;
        // Before the game has created the world and its clock, there is nothing to read.
        if (world is null || time is null)
        {
            return null;
        }
        // The clock is read once, so every time field in the snapshot comes from the same moment.
        int now = time.GetTotalSeconds(), day = time.GetDay(), hour = time.GetHour24();

        var girl = world._NeighborRescueManager;
        // A rescue counts only with a positive rescue id and IsRescueActive. Her manager is
        // checked first, so when both are active the boy's is never read.
        if (girl is not null && girl.GmGetActiveRescueId() > 0 && girl.IsRescueActive())
        {
            // A crisis index of zero or more means a crisis is active; a negative index means
            // none.
            var need = new NeedState(true, girl.GmGetSurvivalTier(), girl.GetTierFloor(), girl.GmGetTierAnchorSeconds(),
                Setting(GirlPrefix, "TierDropHours", 48), girl.GmGetStruggleState(), girl.GmGetStruggleDeadlineSeconds(),
                girl.GmGetActiveCrisisIndex() >= 0, girl.crisisDeadlineDay, now, day, hour,
                girl.GmGetLastSendDay(), girl.GmGetConsecutiveSendDays(),
                Setting(GirlPrefix, "StreakDays", 3), Setting(GirlPrefix, "StruggleSatietyMin", 10), Setting(GirlPrefix, "StruggleSatietyHigh", 100));
            return new LineRead(need, TrackerOf(GirlPrefix, need, girl.GmGetAffinity(), girl.GetLineProgressTotal(), girl.GetLineProgressMax(), girl.GmGetStruggleCount()),
                girl.GetLineProgressTotal(), girl.GmGetAffinity());
        }

        var boy = world._GirlCompanionManager;
        // Same reading as hers, but with the boy's manager and BoyPrefix.
        if (boy is not null && boy.GmGetActiveRescueId() > 0 && boy.IsRescueActive())
        {
            var need = new NeedState(true, boy.GmGetSurvivalTier(), boy.GetTierFloor(), boy.GmGetTierAnchorSeconds(),
                Setting(BoyPrefix, "TierDropHours", 48), boy.GmGetStruggleState(), boy.GmGetStruggleDeadlineSeconds(),
                boy.GmGetActiveCrisisIndex() >= 0, boy.crisisDeadlineDay, now, day, hour,
                boy.GmGetLastSendDay(), boy.GmGetConsecutiveSendDays(),
                Setting(BoyPrefix, "StreakDays", 3), Setting(BoyPrefix, "StruggleSatietyMin", 10), Setting(BoyPrefix, "StruggleSatietyHigh", 100));
            return new LineRead(need, TrackerOf(BoyPrefix, need, boy.GmGetAffinity(), boy.GetLineProgressTotal(), boy.GetLineProgressMax(), boy.GmGetStruggleCount()),
                boy.GetLineProgressTotal(), boy.GmGetAffinity());
        }
        return null;
    }

    public static float? Satiety(Il2CppSystem.Collections.Generic.List<ItemData> items)
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var girl = world?._NeighborRescueManager;
        // The same test as in Read, so the satiety comes from the manager the snapshot describes.
        if (girl is not null && girl.GmGetActiveRescueId() > 0 && girl.IsRescueActive())
        {
            return girl.CalcBasketSatiety(items);
        }
        var boy = world?._GirlCompanionManager;
        if (boy is not null && boy.GmGetActiveRescueId() > 0 && boy.IsRescueActive())
        {
            return boy.CalcBasketSatiety(items);
        }
        return null;
    }

    /// <summary>
    /// The streak figures are taken from the NeedState rather than read again. The last value is
    /// StruggleMaxCount minus the struggles already counted; for example, 3 minus 1 used gives 2.
    /// </summary>
    private static Tracker TrackerOf(string prefix, NeedState need, int affinity, int progress, int progressMax, int struggles)
        => new(affinity, Setting(prefix, "AffinityThresholdEnding", 50), progress, progressMax,
            need.ConsecutiveSendDays, need.StreakDays, Setting(prefix, "StruggleMaxCount", 3) - struggles);
}
