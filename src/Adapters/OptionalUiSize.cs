/*
 * Binds the Interface UiScale setting and forwards its percent to the toolkit's per-mod UI size,
 * live when the toolkit can watch settings. Set sends nothing while the value is 0 and nothing has
 * been sent yet. Once a toolkit call fails because the API is missing, Set stops trying for the
 * rest of the session.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace NeighborBasket.Adapters;

// The size of this mod's own windows and messages, handed to Exiled's Toolkit. 0 leaves it to
// Toolkit's own UI size.
internal static class OptionalUiSize
{
    public const string Mod = "NeighborBasket";

    /// <summary>
    /// Set on the first failure that shows the API is missing, and never cleared, so later changes
    /// are ignored without logging again.
    /// </summary>
    private static bool _isUnavailable;
    /// <summary>
    /// True after the first successful send, so that a later 0 is still sent and the size goes back
    /// to the toolkit's own.
    /// </summary>
    private static bool _hasSent;

    public static void Bind(ConfigFile config)
    {
        OptionalLive.Watch(
            config.Bind("Interface", "UiScale", 0,
                new ConfigDescription("How big Neighbor Basket's own windows, panels and messages are drawn, in percent, from 75 to 200. "
                    + "At 0 they follow the UI size set in Exiled's Toolkit (its UiScale). Needs Exiled's Toolkit 0.11.0 or newer.\n"
                    + "Neighbor Basket 自己的窗口、面板和提示的显示大小（百分比），范围 75 到 200。设为 0 时跟随 Exiled's Toolkit 的界面大小设置"
                    + "（它的 UiScale）。需要 Exiled's Toolkit 0.11.0 或更新版本。",
                    new AcceptableValueRange<int>(0, 200))),
            Set);
    }

    // 0 with nothing sent yet leaves Toolkit's size alone. Needs Toolkit 0.11.0 or newer; with an older
    // one the setting does nothing.
    private static void Set(int percent)
    {
        // For example, 0 at start sends nothing. Setting 120 and then 0 sends both, because
        // _hasSent is true after the first.
        if (_isUnavailable || !OptionalLive.IsToolkitInstalled || (percent <= 0 && !_hasSent))
        {
            return;
        }
        try
        {
            SetWithToolkit(percent);
            _hasSent = true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException or FileNotFoundException or FileLoadException or InvalidOperationException)
        {
            _isUnavailable = true;
            Log.Value.LogWarning("UiScale under Interface needs Exiled's Toolkit 0.11.0 or newer, so it does nothing: " + ex.Message);
        }
    }

    /// <summary>
    /// Kept in its own non-inlined method, so the toolkit type is resolved only when this runs,
    /// inside Set's handler.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetWithToolkit(int percent)
        => ExiledToolkit.ModUiSize.Set(Mod, percent);

    private static readonly Lazy<ManualLogSource> Log = new(
        () => Logger.CreateLogSource(typeof(OptionalUiSize).Assembly.GetName().Name ?? "UiSize"));
}
