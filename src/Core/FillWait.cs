/*
 * Decides when a fill can stop waiting: once every placed id is in the held set, or once now
 * reaches the deadline.
 */
using System.Collections.Generic;

namespace NeighborBasket.Core;

/// <summary>
/// Waiting until what was placed has landed in the grid, or until a deadline passes.
/// </summary>
public static class FillWait
{
    /// <summary>
    /// Whether every id that was placed is held, or the deadline has passed. An empty list is done.
    /// </summary>
    public static bool IsDone(IReadOnlyList<long> placed, ISet<long> held, float now, float deadline)
    {
        // The deadline is checked first, so a timeout ends the wait even while items are missing.
        if (now >= deadline) return true;
        for (int i = 0; i < placed.Count; i++) if (!held.Contains(placed[i])) return false;
        return true;
    }
}
