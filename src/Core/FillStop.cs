/*
 * Lists the reasons filling can stop, with None as the first value.
 */
namespace NeighborBasket.Core;

// Why filling stopped.
public enum FillStop {
    None,
    NoNeighbor,
    Away,
    Pending,
    Full,
    GoalMet,
    Capped,
    NothingPacks,
}
