/*
 * Immutable records with value equality; Pick and Basket hold grid positions and capacity, while
 * Rates holds tuning numbers.
 */
namespace NeighborBasket.Core;

public sealed record Pick(Candidate Item, int X, int Y, bool IsPart = false)
{
    /// <summary>
    /// Read through from Item on each access and never stored separately.
    /// </summary>
    public int Weight => Item.Weight;
}

public sealed record Basket(
    int Cols,
    int Rows,
    IReadOnlyList<Cells> Taken,
    float FreeWeight,
    IReadOnlyCollection<int> CategoriesInBasket);

public sealed record Rates(int HitPerCategory, float HitRate, float MissRate)
{
    public static readonly Rates Game = new(15, 0.2f, 0.06f);
}
