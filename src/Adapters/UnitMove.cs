/*
 * Names how much of a unit a move transferred, from nothing up to a whole stack.
 */
namespace NeighborBasket.Adapters;

// How much of a unit is moved.
enum UnitMove {
    Refused,    // nothing moved
    One,        // a single move
    WholeStack, // the whole stack
}
