/*
 * Immutable snapshot of one neighbour's need state read by Warnings; the optional streak and
 * satiety fields default to values that disable the streak warning and zero the struggle figures.
 */
namespace NeighborBasket.Core
{
    public sealed record NeedState(
        bool IsActive,
        int Tier,
        int TierFloor,
        int TierAnchorSeconds,
        int TierDropHours,
        int StruggleState,
        int StruggleDeadlineSeconds,
        bool HasCrisis,
        int CrisisDeadlineDay,
        int NowSeconds,
        int Day,
        int Hour24,
        int LastSendDay = -1,
        int ConsecutiveSendDays = 0,
        int StreakDays = 0,
        int SatietyMin = 0,
        int SatietyHigh = 0);
}
