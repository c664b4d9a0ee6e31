/*
 * Enumerates six warning kinds, ranging from a tier drop to a streak.
 */
namespace NeighborBasket.Core;

// The kinds of warning a station can show.
public enum WarningKind {
    TierDrop,
    StruggleSoon,
    CrisisDeadline,
    Struggle,
    Dying,
    Streak,
}
