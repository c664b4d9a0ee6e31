/*
 * Immutable outcome of one fill run; Gain defaults to zero when not given.
 */
namespace NeighborBasket.Core;

public sealed record FillResult(
    IReadOnlyList<Pick> Picks,
    IReadOnlyList<int> Missing,
    FillStop Stop,
    bool IsFoodOnly,
    int Gain = 0);
