/*
 * Reads the game's language setting each time it is asked. It falls back to false and an empty key
 * when the settings manager is not created yet or throws.
 */
using System;
using GameCore.HotUpdate;

namespace NeighborBasket.Adapters;

// The game's interface language, for choosing what the overlays are written in.
internal static class GameLanguage
{
    // Read each time it is asked, so a language change in the game is picked up without a restart.
    public static bool IsChinese()
    {
        try
        {
            // Existing gives null before the game has created its settings manager, so early calls
            // get false without starting the manager.
            return GameSingleton.Existing<SettingManager>()?.IsChinese() ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // A key that changes with the language, so anything derived from its text, such as a page hosting
    // the overlay, is rebuilt when the language changes.
    public static string Key()
    {
        try
        {
            return GameSingleton.Existing<SettingManager>()?.GetLanguageKey() ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
