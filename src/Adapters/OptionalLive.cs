/*
 * Applies a setting either live or once, depending on the toolkit. Watch hands the apply action
 * and its config entries to the toolkit's live-settings watcher. When the toolkit is not loaded,
 * or lacks that API, Watch runs the action a single time instead. An exception thrown while
 * applying once is logged, not rethrown.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace NeighborBasket.Adapters;

internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.lorrinex.exiledtoolkit";
    public const string ToolkitVersion = ">=0.11.0";
    public const string MissingNote = "Exiled's Toolkit is not installed, so settings are read once at start. "
        + "Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    /// <summary>
    /// Lazy, so the log source is created only when something is first logged.
    /// </summary>
    private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    /// <summary>
    /// Looks up the toolkit's GUID among the plugins the chainloader has loaded.
    /// </summary>
    public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    /// <summary>
    /// The lambda reads entry.Value each time it runs, so every live change passes the current
    /// value.
    /// </summary>
    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
        => Watch(() => apply(entry.Value), entry);

    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // The installed check comes first, so the toolkit's types are never touched when it is
        // absent.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
        {
            return;
        }
        ApplyOnce(apply);
    }

    private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException)
        {
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are read once at start: " + ex.Message);
            return false;
        }
    }

    // Isolating the call in its own method means the method containing it needs no exception handler of its own for the missing-class cases.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries)
        => ExiledToolkit.LiveSettings.Watch(apply, entries);

    private static void ApplyOnce(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            Log.Value.LogError("could not apply a setting: " + ex);
        }
    }
}
