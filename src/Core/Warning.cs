/*
 * One warning; its Key deduplicates repeats, and A and B carry kind-specific numbers.
 */
namespace NeighborBasket.Core
{
    public sealed record Warning(WarningKind Kind, int HoursLeft, string Key, int A = 0, int B = 0);
}
