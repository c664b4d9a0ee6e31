/*
 * Finds by reflection, once, a public static MoveOne(long, long, long) returning bool? on a type
 * Stacking.UnitMoves in any loaded assembly, and calls it through a typed delegate. MoveOne gives
 * null both when no such method was found and when the found method returns null.
 */
using System;
using System.Reflection;

namespace NeighborBasket.Adapters;

internal static class StackingUnits
{
    /// <summary>
    /// Lazy, so the assemblies are searched on first use only; an assembly loaded after that is not
    /// seen.
    /// </summary>
    private static readonly Lazy<Func<long, long, long, bool?>?> Mover = new(Find);

    public static bool IsAvailable => Mover.Value is not null;

    public static bool? MoveOne(long itemId, long fromOwnerId, long toOwnerId) =>
        Mover.Value?.Invoke(itemId, fromOwnerId, toOwnerId);

    private static Func<long, long, long, bool?>? Find()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var method = assembly.GetType("Stacking.UnitMoves", false)?.GetMethod(
                "MoveOne", BindingFlags.Public | BindingFlags.Static, null, [typeof(long), typeof(long), typeof(long)], null);
            if (method is not null && method.ReturnType == typeof(bool?))
            {
                return (Func<long, long, long, bool?>)method.CreateDelegate(typeof(Func<long, long, long, bool?>));
            }
        }
        return null;
    }
}
