/*
 * Turns a NeedState snapshot into warnings: Due yields at most one struggle, dying or tier-drop
 * warning, plus separate crisis and streak warnings, each keyed by the deadline or day it
 * concerns. Check reports each key only once through a caller-owned set, while Active returns
 * every due warning sorted by urgency without touching that set. Inactive states yield nothing.
 */
using System;
using System.Collections.Generic;

namespace NeighborBasket.Core
{
    public static class Warnings
    {
        private const int SecondsPerHour = 3600;

        /// <summary>
        /// Adds keys to shown, so a warning whose key is already in the set is not returned again.
        /// </summary>
        public static IReadOnlyList<Warning> Check(NeedState state, int warnHours, ISet<string> shown)
        {
            List<Warning> result = new List<Warning>();
            if (!state.IsActive)
            {
                return result;
            }

            foreach (Warning warning in Due(state, warnHours))
            {
                if (shown.Add(warning.Key))
                {
                    result.Add(warning);
                }
            }

            return result;
        }

        public static IReadOnlyList<Warning> Active(NeedState state, int warnHours)
        {
            if (!state.IsActive)
            {
                return Array.Empty<Warning>();
            }

            List<Warning> result = new List<Warning>(Due(state, warnHours));
            // Rank comes first, then the soonest deadline: a Struggle with 3 hours left precedes a
            // CrisisDeadline with 1 hour left.
            result.Sort((a, b) =>
            {
                if (Rank(a.Kind) == Rank(b.Kind))
                {
                    return a.HoursLeft.CompareTo(b.HoursLeft);
                }
                return Rank(a.Kind).CompareTo(Rank(b.Kind));
            });
            return result;
        }

        /// <summary>
        /// Lower is more urgent; Streak and any other kind share rank 5.
        /// </summary>
        private static int Rank(WarningKind kind)
        {
            switch (kind)
            {
                case WarningKind.Dying:
                    return 0;
                case WarningKind.Struggle:
                    return 1;
                case WarningKind.CrisisDeadline:
                    return 2;
                case WarningKind.StruggleSoon:
                    return 3;
                case WarningKind.TierDrop:
                    return 4;
                default:
                    return 5;
            }
        }

        public static bool IsSevere(WarningKind kind)
        {
            return kind == WarningKind.StruggleSoon
                || kind == WarningKind.Struggle
                || kind == WarningKind.Dying;
        }

        /// <summary>
        /// States 1 and 2 replace the tier-drop check, so a struggling or dying neighbour gets no
        /// drop warning.
        /// </summary>
        private static IEnumerable<Warning> Due(NeedState state, int warnHours)
        {
            if (state.StruggleState == 1)
            {
                yield return new Warning(
                    WarningKind.Struggle,
                    HoursUntil(state.StruggleDeadlineSeconds, state.NowSeconds),
                    "struggle:" + state.StruggleDeadlineSeconds,
                    state.SatietyMin,
                    state.SatietyHigh);
            }
            else if (state.StruggleState == 2)
            {
                // There is no countdown, so HoursLeft is 0; a new struggle deadline gives a new
                // key.
                yield return new Warning(WarningKind.Dying, 0, "dying:" + state.StruggleDeadlineSeconds);
            }
            else
            {
                WarningKind? dropKind = DropKind(state);
                if (dropKind.HasValue)
                {
                    int dropAt = DropAt(state);
                    // Compared in seconds before rounding: with warnHours 6, a drop 21,600 seconds
                    // away warns and one 21,601 seconds away does not.
                    if (dropAt - state.NowSeconds <= warnHours * SecondsPerHour)
                    {
                        yield return new Warning(dropKind.Value, HoursUntil(dropAt, state.NowSeconds), "drop:" + dropAt);
                    }
                }
            }

            if (state.HasCrisis && state.CrisisDeadlineDay >= 0)
            {
                int hoursToCrisis = HoursToCrisis(state);
                if (hoursToCrisis <= warnHours)
                {
                    yield return new Warning(WarningKind.CrisisDeadline, hoursToCrisis, "crisis:" + state.CrisisDeadlineDay);
                }
            }

            if (StreakAtRisk(state))
            {
                // At Hour24 19 this is 5; the key uses Day, so Check reports it once per day.
                int hoursLeftToday = Math.Max(0, 24 - state.Hour24);
                if (hoursLeftToday <= warnHours)
                {
                    yield return new Warning(
                        WarningKind.Streak,
                        hoursLeftToday,
                        "streak:" + state.Day,
                        state.ConsecutiveSendDays,
                        state.StreakDays);
                }
            }
        }

        /// <summary>
        /// True only when the last recorded send was the previous day, so no send is recorded for
        /// Day yet.
        /// </summary>
        private static bool StreakAtRisk(NeedState state)
        {
            return state.StreakDays > 0
                && state.ConsecutiveSendDays >= 1
                && state.LastSendDay >= 0
                && state.LastSendDay == state.Day - 1;
        }

        internal static WarningKind? DropKind(NeedState state)
        {
            if (state.TierDropHours <= 0 || state.Tier <= 0 || state.TierAnchorSeconds < 0)
            {
                return null;
            }

            // Above the floor it is a tier drop; otherwise StruggleSoon comes only at floor 1
            // (Tier 1, TierFloor 1), while Tier 2 with TierFloor 2 gives nothing.
            if (state.Tier > state.TierFloor)
            {
                return WarningKind.TierDrop;
            }

            if (state.TierFloor > 1)
            {
                return null;
            }

            return WarningKind.StruggleSoon;
        }

        private static int DropAt(NeedState state)
        {
            return state.TierAnchorSeconds + state.TierDropHours * SecondsPerHour;
        }

        internal static int HoursToDrop(NeedState state)
        {
            return HoursUntil(DropAt(state), state.NowSeconds);
        }

        internal static int HoursToCrisis(NeedState state)
        {
            // Day 5, Hour24 10 and deadline day 7 give 2*24-10 = 38 hours; past deadlines clamp to
            // 0.
            return Math.Max(0, (state.CrisisDeadlineDay - state.Day) * 24 - state.Hour24);
        }

        internal static int HoursUntil(int atSeconds, int nowSeconds)
        {
            // Ceiling division: 3601 seconds gives 2 hours, 3600 gives 1, and any past time gives
            // 0.
            return Math.Max(0, (atSeconds - nowSeconds + SecondsPerHour - 1) / SecondsPerHour);
        }
    }
}
