namespace NeighborBasket.Core;

/// <summary>
/// A rectangle of inventory cells.
/// </summary>
public readonly record struct Cells(int X, int Y, int Width, int Height);
