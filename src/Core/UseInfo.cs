using System.Collections.Generic;

namespace NeighborBasket.Core
{
    /// <summary>What using an item does, as far as breaking it down is concerned.</summary>
    /// <param name="CantUse">the item cannot be used at all</param>
    /// <param name="UseAction">the game's use action; above 0 when using it does something</param>
    /// <param name="HasOtherEffect">using it does more than give back its outputs</param>
    /// <param name="IsRandom">what it gives back is drawn at random</param>
    /// <param name="OutputCategories">the category of each thing it gives back</param>
    /// <param name="StackLimit">how many of it fit in one stack</param>
    public sealed record UseInfo(
        bool CantUse,
        int UseAction,
        bool HasOtherEffect,
        bool IsRandom,
        IReadOnlyList<int> OutputCategories,
        int StackLimit = 1);
}
