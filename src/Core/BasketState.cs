using System.Collections.Generic;

namespace NeighborBasket.Core
{
    /// <summary>The basket station as the players see it.</summary>
    /// <param name="IsAway">she has it and it is not home</param>
    /// <param name="Items">names of what it holds, empty when there is none</param>
    public sealed record BasketState(bool IsAway, IReadOnlyList<string> Items)
    {
        /// <summary>There is something in it to take out.</summary>
        public bool HasItems => !IsAway && Items.Count > 0;
    }
}
