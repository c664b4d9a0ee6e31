/*
 * The other part of NeedReader: the game's own settings by name. The global-settings table is read
 * into Rows once for each table object, straight from its storage when RawDictionary learnt the
 * layout, else through the wrapped dictionary. The joined keys are kept per prefix, so no string is
 * built on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameCore.HotUpdate;
using Il2CppInterop.Runtime;

namespace NeighborBasket.Adapters;

internal static partial class NeedReader
{
    // The table's layout, learnt on first use; null keeps the reads on the wrapped dictionary.
    private static readonly Lazy<RawDictionary?> Raw = new(() => RawDictionary.Learn(
        Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.Dictionary<string, Config_GlobalSetting>>.NativeClassPtr));
    private static readonly List<(nint Key, nint Value)> Entries = [];

    // The int the game's settings hold under prefix + name, else the fallback.
    private static int Setting(string prefix, string name, int fallback)
    {
        var table = GameSingleton.Existing<ConfigManager>()?._Config_GlobalSetting_Dict;
        if (table is null)
        {
            return fallback;
        }
        // Each read of the table gives a new wrapper, so the table is told apart by its address.
        if (_table is null || _table.Pointer != table.Pointer)
        {
            ReadRows(table);
            _table = table;
        }
        var keys = prefix == GirlPrefix ? GirlKeys : BoyKeys;
        if (!keys.TryGetValue(name, out var key))
        {
            keys[name] = key = prefix + name;
        }
        return Rows.TryGetValue(key, out var row)
            && int.TryParse(row.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    }

    private static void ReadRows(Il2CppSystem.Collections.Generic.Dictionary<string, Config_GlobalSetting> table)
    {
        Rows.Clear();
        Entries.Clear();
        if (Raw.Value is { } raw && raw.TryReadEntries(table.Pointer, Entries))
        {
            foreach (var (key, value) in Entries)
            {
                if (value != nint.Zero && IL2CPP.Il2CppStringToManaged(key) is { } name)
                {
                    Rows[name] = new Config_GlobalSetting(value);
                }
            }
            GC.KeepAlive(table);
            return;
        }
        foreach (var entry in table)
        {
            if (entry.Value is not null)
            {
                Rows[entry.Key] = entry.Value;
            }
        }
    }
}
