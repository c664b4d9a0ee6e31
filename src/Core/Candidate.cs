namespace NeighborBasket.Core;

/// <summary>One inventory item with the usability rules, so the fill
/// planner imports nothing from the game.</summary>
/// <param name="ItemId">      Game uid.</param>
/// <param name="OwnerId">     Owning character id.</param>
/// <param name="ConfigId">    Config id; 0 when not reported.</param>
/// <param name="Category">    Basket category.</param>
/// <param name="Value">       Neighbor value of the whole stack; 0 = unknown → not usable.</param>
/// <param name="Count">       Stack count; Width/Height describe one unit.</param>
/// <param name="IsForbidden"> True: the game refuses these.</param>
/// <param name="Weight">      Weight of the whole stack; 0 = unknown.</param>
/// <param name="Width">       Grid width of one unit.</param>
/// <param name="Height">      Grid height of one unit.</param>
public sealed record Candidate(
    long ItemId,
    long OwnerId,
    int ConfigId,
    int Category,
    int Value,
    int Count,
    bool IsForbidden,
    int Weight,
    int Width,
    int Height)
{
    /// <summary>Whether the game would let this item be taken at all.</summary>
    public bool IsUsable => !IsForbidden && Value > 0 && Count > 0 && Width > 0 && Height > 0;

    /// <summary>
    /// Grid cells one unit occupies (width × height).
    /// </summary>
    public int Area => Width * Height;

    /// <summary>
    /// The same item restricted to `units` of `Count` — value and weight scale per unit;
    /// a full count returns itself.
    /// </summary>
    public Candidate Part(int units) => units >= Count
        ? this
        : this with
        {
            Count = units,
            Value = (int)Math.Round(Value * (double)units / Count),
            Weight = (int)Math.Ceiling(Weight * (double)units / Count),
        };

    /// <summary>
    /// Value per unit of the stack; 0 for an empty stack.
    /// </summary>
    public double UnitValue => Count > 0 ? (double)Value / Count : 0d;
}
