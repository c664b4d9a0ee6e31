/*
 * The host's part, done as the game and BepInEx do it: a world file loaded into the game stand-in,
 * the Storage Hub and Stacking replacements loaded when the world has them, the toolkit registered
 * with the chainloader, Plugin made and loaded, frames that call each added component's Update,
 * and the lines a person types turned into page messages and game actions.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameCore;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView.Internal;

namespace NeighborBasket.Run;

public static class Host
{
    private const double FrameSeconds = 1.0 / 60;
    private static Plugin? _plugin;

    public static Plugin Plugin => _plugin ?? throw new InvalidOperationException("the plug-in is not loaded");

    /// <summary>The web view the game's web UI layer shows.</summary>
    public static BaseWebView WebView => (BaseWebView)ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView;

    /// <summary>Loads the world and, the first time, the mods it has and the plug-in; BepInEx's folder is root.</summary>
    public static GameWorld Start(WorldFile world, string root)
    {
        var game = GameWorld.Start(world);
        if (_plugin != null) return game;

        Paths.SetRoot(root);
        if (world.StorageHub) Assembly.Load(new AssemblyName("StorageHub"));
        if (world.Stacking) Assembly.Load(new AssemblyName("Stacking"));
        IL2CPPChainloader.Instance.Plugins[ExiledToolkit.Toolkit.Guid] = new PluginInfo();
        _plugin = new Plugin();
        _plugin.Load();
        return game;
    }

    /// <summary>Runs frames for about this long, each calling every added component's Update.</summary>
    public static void Frames(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            foreach (var component in IL2CPPChainloader.Components.ToList())
                component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(component, null);
            Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
        }
    }

    /// <summary>One typed line: a page message, or something the game does.</summary>
    public static void Line(string line)
    {
        var game = GameWorld.Current ?? throw new InvalidOperationException("no world is loaded");
        var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case null: break;
            case var message when message.StartsWith("slmod|", StringComparison.Ordinal): WebView.HandleMessageEmitted(line.Trim()); break;
            case "send": game.SendBasket(); break;
            case "return": game.ReturnBasket(); break;
            case "say" when words.Length > 1: game.Say(line.Trim()[4..]); break;
            case "wait" when words.Length == 2 && int.TryParse(words[1], out var hours): game.Wait(hours); break;
            case "set" when words.Length == 4 && Plugin.Config[words[1], words[2]] is { } entry: entry.SetSerializedValue(words[3]); break;
            case "lang" when words.Length == 2: game.SetLanguage(words[1]); break;
            case "open": game.IsBasketOpen = true; break;
            case "close": game.IsBasketOpen = false; break;
            default: Console.WriteLine("not understood: " + line); break;
        }
    }
}
