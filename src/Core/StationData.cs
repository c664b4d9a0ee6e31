/*
 * Holds a station snapshot as records and turns it into what the picker uses: items become
 * Candidate entries and occupied Cells, and the snapshot becomes a Basket with its free weight.
 */
using System.Collections.Generic;
using System.Linq;

namespace NeighborBasket.Core;

/// <summary>
/// One thing a character is carrying: its owner, config, properties and where it sits in the grid.
///
/// <paramref name="X"/> and <paramref name="Y"/> are where the item's top-left cell sits; both default to zero.
/// </summary>
public sealed record StationItem(
    long Id, long OwnerId, int ConfigId,
    string Name, string? Icon, int Category, int Value, int Count, int Weight,
    int Width, int Height, bool IsForbidden,
    int X = 0, int Y = 0, bool Breaks = false)
{
    /// <summary>
    /// Weight, Width and Height follow IsForbidden here, unlike the record's order; Name, Icon,
    /// position and Breaks are left out.
    /// </summary>
    public Candidate ToCandidate() => new(
        Id, OwnerId, ConfigId, Category, Value, Count, IsForbidden, Weight, Width, Height);

    public Cells Cells => new(X, Y, Width, Height);
}

/// <summary>A storage place the bag can be filled from.</summary>
public sealed record Place(long Id, string Name);

/// <summary>
/// Everything needed to draw the screen and pick: the grid size, weights, the items in the basket, the
/// sources, the places and the bag id.
/// </summary>
public sealed record StationData(
    int Cols,
    int Rows,
    float MaxWeight,
    float UsedWeight,
    IReadOnlyList<StationItem> InBasket,
    IReadOnlyList<StationItem> Sources,
    IReadOnlyList<Place> Places,
    long BagId)
{
    /// <summary>
    /// Only the basket items' cells are passed as occupied; sources take no grid space here.
    /// </summary>
    public Basket ToBasket(BasketWish wish, IReadOnlyCollection<int> categoriesInBasket) => new(
        Cols,
        Rows,
        InBasket.Select(item => item.Cells).ToList(),
        MaxWeight > 0 ? System.Math.Max(0f, MaxWeight - UsedWeight) : float.PositiveInfinity,
        categoriesInBasket);
}
