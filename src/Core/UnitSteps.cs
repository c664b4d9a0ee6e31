/*
 * Moves items from a stack one at a time through a caller-supplied moveOne, which reports whether
 * an item moved and which stack id to use next.
 */
namespace NeighborBasket.Core;

/// <summary>The outcome of moving one item from a stack.</summary>
/// <param name="Rest">The id of the stack to move the next item from; null once none is left.</param>
public readonly record struct UnitStep(bool Moved, long? Rest);

/// <summary>Moves items one at a time, following each stack to whatever is left of it.</summary>
public static class UnitSteps
{
    /// <returns>How many items actually moved.</returns>
    public static int Move(long itemId, int count, System.Func<long, UnitStep> moveOne)
    {
        var moved = 0;
        long? current = itemId;
        // Ends at count, at the first failed move, or when Rest is null. Count 3 on a stack that
        // runs out after two moves returns 2, and a count of zero or less moves nothing.
        while (moved < count && current != null)
        {
            var step = moveOne(current.Value);
            if (!step.Moved)
            {
                break;
            }
            moved++;
            current = step.Rest;
        }
        return moved;
    }
}
