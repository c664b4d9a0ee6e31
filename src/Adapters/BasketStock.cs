/*
 * Positional record of a station's basket stock, whose equality compares the category set by
 * reference.
 */
using System.Collections.Generic;
using NeighborBasket.Core;

namespace NeighborBasket.Adapters;

internal sealed record BasketStock(
    StationData Station,
    HashSet<int>? CategoriesInBasket,
    string WeightNote,
    ulong Print);
