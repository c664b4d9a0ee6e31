using System.Text.Json;
using ExiledToolkit;
using GameCore;
using GameCore.HotUpdate.Battle.Logic;
using NeighborBasket.Run;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeighborBasket.Tests;

/// <summary>Loads the plug-in once for the test process, as the host program does, with a config file written before.</summary>
public sealed class PluginFixture
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "neighbor-basket-tests-" + Environment.ProcessId);

    public PluginFixture()
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", "com.dev.survivallog.neighborbasket.cfg"),
            "[Basket]\nCallBackButton = true\n\n[Interface]\nUiScale = 110\n");
        Host.Start(WorldFile.Read(Path.Combine(AppContext.BaseDirectory, "world.json")), Root);
        Host.Frames(0.5);
    }
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>;

/// <summary>What each job test does: a fresh world of its own save, page messages and game lines, and what came of them.</summary>
[Collection("plugin")]
public abstract class JobTest
{
    protected const long Bag = 1000, Crate = 2001, Fridge = 2002, Basket = 3001;
    private int _toastsSeen;

    /// <summary>The default world, changed as the test needs, loaded and followed by the plug-in.</summary>
    protected GameWorld Start(Action<WorldFile>? change = null)
    {
        var world = WorldFile.Read(Path.Combine(AppContext.BaseDirectory, "world.json"));
        world.Save = "test-" + Guid.NewGuid().ToString("N");
        change?.Invoke(world);
        var game = Host.Start(world, PluginFixture.Root);
        Host.Frames(1.2);
        Host.WebView.ClearSent();
        _toastsSeen = Toasts.Shown.Count;
        return game;
    }

    /// <summary>Each line as a person types it to the host program, with a second of frames after it.</summary>
    protected static void Type(params string[] lines)
    {
        foreach (var line in lines)
        {
            Host.Line(line.StartsWith('|') ? "slmod|neighborbasket" + line : line);
            Host.Frames(1);
        }
    }

    /// <summary>The toasts shown since the last call.</summary>
    protected List<string> NewToasts()
    {
        var shown = Toasts.Shown;
        var texts = shown.Skip(_toastsSeen).Select(toast => toast.Text).ToList();
        _toastsSeen = shown.Count;
        return texts;
    }

    protected static long OwnerOf(long itemId) => BattleLogicWorld.Instance._ItemManager.GetItemData(itemId)?.OwnerId ?? 0;

    protected static List<ItemData> Held(long ownerId) => BattleLogicWorld.Instance._ItemManager.GetItemDataList(ownerId).ToList();

    /// <summary>The payloads of the page calls of one kind (station, app, hud, setup), in order.</summary>
    protected static List<string> Sent(string call)
    {
        var prefix = "window.__slneighborbasket&&window.__slneighborbasket." + call + "(";
        return Host.WebView.Sent.Where(script => script.StartsWith(prefix, StringComparison.Ordinal))
            .Select(script => script[prefix.Length..^1]).ToList();
    }

    protected static JsonElement LastJson(string call) => JsonDocument.Parse(Sent(call).Last()).RootElement;
}
