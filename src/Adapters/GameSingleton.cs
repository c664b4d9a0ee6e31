/*
 * Gives a game manager only after the game itself has created it, and null before then.
 */
using GameCore.HotUpdate;

namespace NeighborBasket.Adapters;

internal static class GameSingleton
{
    // BaseSingleton<T>.Instance creates the instance the first time it is read, which would start managers
    // the game never started. These wait for the game to create them.
    public static T? Existing<T>() where T : BaseSingleton<T>, new()
        => BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
}
