/*
 * Pairs a basket id with its wish and an int-keyed name lookup.
 */
using System.Collections.Generic;
using NeighborBasket.Core;

namespace NeighborBasket.Adapters
{
    internal sealed record BasketScreen(long BasketId, BasketWish Wish, Dictionary<int, string> Names);
}
