/*
 * Looks up, once on first use, a public static parameterless PutAwayBasket returning string on
 * StorageHub.BasketApi in the assembly named StorageHub, and invokes it by reflection.
 */
using System;
using System.Linq;
using System.Reflection;

namespace NeighborBasket.Adapters;

// The basket's way to Storage Hub for putting its goods away. Found by name once, so nothing breaks
// when Storage Hub is not installed.
internal static class StorageHubLink
{
    public const string Guid = "com.dev.lorrinex.storagehub";

    private static readonly Lazy<MethodInfo?> PutAway = new(Find);

    public static bool IsAvailable => PutAway.Value is not null;

    /// <summary>
    /// Null when the method was not found; otherwise whatever string the method returns, which may
    /// itself be null.
    /// </summary>
    public static string? PutAwayBasket() => PutAway.Value?.Invoke(null, null) as string;

    private static MethodInfo? Find()
    {
        var method = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(candidate => candidate.GetName().Name == "StorageHub")?
            .GetType("StorageHub.BasketApi")?
            .GetMethod("PutAwayBasket", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        return method?.ReturnType == typeof(string) ? method : null;
    }
}
