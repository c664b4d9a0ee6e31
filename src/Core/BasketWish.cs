namespace NeighborBasket.Core;

/// <summary>
/// What the neighbor currently wants, reduced to what can be fed in: the state of the want,
/// the wanted category ids, and the crisis need's category if there is one.
/// </summary>
/// <param name="IsActive">      Something is asked for right now.</param>
/// <param name="IsPending">     Coming back, but the door has not opened yet.</param>
/// <param name="IsAway">        Door closed.</param>
/// <param name="IsDying">       Down and fading.</param>
/// <param name="Categories">    Wanted category ids.</param>
/// <param name="CrisisCategory">The crisis need's category, so matching items can be marked.</param>
/// <param name="StageLeft">     Time left in the current stage.</param>
public sealed record BasketWish(
    bool IsActive, bool IsPending, bool IsAway, bool IsDying,
    IReadOnlyList<int> Categories, int? CrisisCategory, int StageLeft = 0)
{
    /// <summary>Nothing asked for.</summary>
    public static readonly BasketWish None = new(false, false, false, false, new int[0], null);
}
