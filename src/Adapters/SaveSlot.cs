/*
 * Names the loaded save by its file name. It gives null when the save manager is not created, no
 * save or name is there, the name is empty, or the read throws.
 */
using System;
using GameCore.HotUpdate;

namespace NeighborBasket.Adapters;

internal static class SaveSlot
{
    // The save game file's own name, which is what identifies a save; null when no save is loaded.
    public static string? CurrentKey()
    {
        try
        {
            string? name = GameSingleton.Existing<GameSaveManager>()?.gameSave?.FileName;
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
