/*
 * Decides whether an item counts as breakable, checking only its UseInfo: it must be usable, have
 * a positive use action and no other effect, give fixed outputs, not stack, and give back at least
 * one output, every one of them raw material.
 */
using System.Linq;

namespace NeighborBasket.Core
{
    /// <summary>Tells which items break down into raw materials alone.</summary>
    public static class Breakdown
    {
        /// <summary>The game's category of raw materials in what breaking something down gives back.</summary>
        public const int MaterialCategory = 9;

        /// <summary>It breaks down into its parts.</summary>
        public static bool IsBreakable(UseInfo use)
        {
            return use is
            {
                CantUse: false,
                UseAction: > 0,
                HasOtherEffect: false,
                IsRandom: false,
                StackLimit: <= 1,
            } && use.OutputCategories.Count > 0
              && use.OutputCategories.All(category => category == MaterialCategory);
        }
    }
}
