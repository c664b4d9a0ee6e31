/*
 * Names the three kinds of line that a station log can hold.
 */
namespace NeighborBasket.Core;

/// <summary>
/// The kind of a station log line.
/// </summary>
public enum LogKind {
    Sent,
    Returned,
    Said,
}
