/*
 * Stand-in for the game (GameCore.*): its singletons, configs and rules, its battle world with the
 * agents, items, clock, rescue and basket managers, and its UI system with the web UI layer. State
 * lives in memory and is filled from a world file by GameWorld.
 */
using System.Runtime.CompilerServices;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic.List<GameCore.HotUpdate.Battle.Logic.ItemData>;

namespace GameCore.HotUpdate
{
    /// <summary>A game manager; reading Instance makes it when the game has not.</summary>
    public abstract class BaseSingleton<T> : Il2CppSystem.Object where T : BaseSingleton<T>, new()
    {
        private static T? _instance;
        public static bool IsInstanceCreated => _instance != null;
        public static T Instance => _instance ??= new T();
        internal static void Become(T? instance) => _instance = instance;
    }

    public sealed class GameSave { public string FileName = ""; }

    public sealed class GameSaveManager : BaseSingleton<GameSaveManager> { public GameSave? gameSave; }

    public sealed class SettingManager : BaseSingleton<SettingManager>
    {
        public string Language = "en";
        public bool IsChinese() => Language == "zh";
        public string GetLanguageKey() => Language;
    }

    public sealed class Config_Item : Il2CppSystem.Object
    {
        public int Category, TradeValue, Weight, StackLimit, UseAction;
        public float Satiety;
        public bool CantUse, IsForbidden;
        public Vector2Int Size = new(1, 1);
        public string ItemName = "", ItemName_Local = "", WebIcon = "";
    }

    public sealed class Config_Effect : Il2CppSystem.Object
    {
        public float ItemSatietyStart, ItemMoraleStart, ItemStaminaStart, ItemHealthStart, ItemVitalityStart;
        public float ItemSatietyEnd, ItemMoraleEnd, ItemStaminaEnd, ItemHealthEnd, ItemVitalityEnd;
        public int ItemEndBuff01, ItemEndBuff02, PonitEnd;
        public Il2CppSystem.Collections.Generic.List<int>? EAddBuff, EDelBuff;
        public Il2CppSystem.Collections.Generic.List<int> ItemGetEnd = new();
    }

    public sealed class Config_Package : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<int> ItemIdList = new();
        public Il2CppSystem.Collections.Generic.List<int>? RandomID;
    }

    public sealed class Config_Furniture : Il2CppSystem.Object
    {
        public string Name = "";
        public Vector2Int Grid;
        public float WeightLimit;
        public bool IsBasket;
    }

    public sealed class Config_GlobalSetting : Il2CppSystem.Object
    {
        public string Key = "";
        public string Value = "";

        public Config_GlobalSetting() { }

        /// <summary>The row at this address.</summary>
        public Config_GlobalSetting(nint pointer) : base(pointer) =>
            (Key, Value) = At<Config_GlobalSetting>(pointer) is { } row ? (row.Key, row.Value) : ("", "");
    }

    public sealed class ConfigManager : BaseSingleton<ConfigManager>
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item> _Config_Item_Dict = new();
        public Il2CppSystem.Collections.Generic.Dictionary<string, Config_GlobalSetting> _Config_GlobalSetting_Dict = new();
        internal readonly Dictionary<int, Config_Effect> Effects = new();
        internal readonly Dictionary<int, Config_Package> Packages = new();
        internal readonly Dictionary<int, Config_Furniture> Furniture = new();
        internal readonly Dictionary<string, Dictionary<string, string>> Local = new();

        public Config_Item? Get_Config_Item(int id) => _Config_Item_Dict.TryGetValue(id, out var row) ? row : null;
        public Config_Effect? Get_Config_Effect(int id) => Effects.GetValueOrDefault(id);
        public Config_Package? Get_Config_Package(int id) => Packages.GetValueOrDefault(id);
        public Config_Furniture? Get_Config_Furniture(int id) => Furniture.GetValueOrDefault(id);

        /// <summary>The text of a key in the game's language; the key itself when it has none.</summary>
        public string GetLocalTxt(string key) =>
            Local.TryGetValue(key, out var texts) && texts.TryGetValue(SettingManager.Instance.Language, out var text) ? text : key;
    }

    public static class NeighborRules
    {
        public static int GetBasketFurnitureId() =>
            BaseSingleton<ConfigManager>.IsInstanceCreated
                ? ConfigManager.Instance.Furniture.FirstOrDefault(pair => pair.Value.IsBasket).Key
                : 0;

        public static bool IsBasketForbidItem(int configId) =>
            BaseSingleton<ConfigManager>.IsInstanceCreated && ConfigManager.Instance.Get_Config_Item(configId)?.IsForbidden == true;

        /// <summary>No category here is fuel, so the value stays as it is.</summary>
        public static int ApplyFuelValueScale(int category, int value) => value;
    }

    public static class ItemValueDisplayHelper
    {
        /// <summary>The share of uses left: 1 for an item without uses.</summary>
        public static float GetEffectiveTradeUses(ItemData item, Config_Item row) =>
            item.MaxUseTimes > 0 ? Math.Max(0, item.MaxUseTimes - item.UseTimes) / (float)item.MaxUseTimes : 1f;
    }

    public static class ItemWeightRules
    {
        /// <summary>Config weight times count.</summary>
        public static int GetActualWeight(Config_Item row, int count, int useTimes, int instanceWeight) => row.Weight * count;
    }
}

namespace GameCore.HotUpdate.Battle.Logic
{
    public class Agent : Il2CppSystem.Object
    {
        public long InstanceId;
        public int AgentConfigId;
    }

    public sealed class Furniture : Agent { }

    /// <summary>The player's character, whose bag is its own grid.</summary>
    public sealed class Character : Agent
    {
        private readonly List<(int Action, long ItemId)> _line = new();

        public void AddLeadingRoleAction(int useAction, long itemId, Vector3 position, Quaternion rotation) => _line.Add((useAction, itemId));
        public void ClearLeadingRoleActionCache() => _line.Clear();

        /// <summary>Does the queued uses one by one: each used item goes, its outputs come into the bag.</summary>
        public void DoLeadingRoleActionCache()
        {
            var items = BattleLogicWorld.Instance._ItemManager;
            var config = ConfigManager.Instance;
            foreach (var (action, itemId) in _line.ToList())
            {
                _line.RemoveAt(0);
                var item = items.GetItemData(itemId);
                if (item == null) continue;
                items.Use(item);
                foreach (var package in config.Get_Config_Effect(action)?.ItemGetEnd ?? new())
                    foreach (var output in config.Get_Config_Package(package)?.ItemIdList ?? new())
                        items.Give(InstanceId, output, 1);
            }
        }
    }

    public sealed class ItemData : Il2CppSystem.Object
    {
        private sealed class Fields
        {
            public long InstanceId, OwnerId;
            public int ItemConfigId, ItemCount, UseTimes, MaxUseTimes, InstanceWeight;
            public Vector2Int ItemSize = new(1, 1), BagPos;
        }

        private readonly Fields _fields;

        public ItemData() => _fields = new Fields();

        /// <summary>The item at this address.</summary>
        public ItemData(nint pointer) : base(pointer) => _fields = At<ItemData>(pointer)?._fields ?? new Fields();

        public long InstanceId { get => _fields.InstanceId; set => _fields.InstanceId = value; }
        public long OwnerId { get => _fields.OwnerId; set => _fields.OwnerId = value; }
        public int ItemConfigId { get => _fields.ItemConfigId; set => _fields.ItemConfigId = value; }
        public int ItemCount { get => _fields.ItemCount; set => _fields.ItemCount = value; }
        public int UseTimes { get => _fields.UseTimes; set => _fields.UseTimes = value; }
        public int MaxUseTimes { get => _fields.MaxUseTimes; set => _fields.MaxUseTimes = value; }
        public int InstanceWeight { get => _fields.InstanceWeight; set => _fields.InstanceWeight = value; }
        public Vector2Int ItemSize { get => _fields.ItemSize; set => _fields.ItemSize = value; }
        public Vector2Int BagPos { get => _fields.BagPos; set => _fields.BagPos = value; }
    }

    public sealed class AgentManager : Il2CppSystem.Object
    {
        internal readonly List<Agent> Agents = new();
        internal int HomeMapId;

        public Agent? GetAgent(long id) => Agents.FirstOrDefault(agent => agent.InstanceId == id);
        public Character? GetLeadingRole() => Agents.OfType<Character>().FirstOrDefault();
        public int GetHomeMapId() => HomeMapId;

        /// <summary>The furniture with a bag on the map: here every piece is at home and has one.</summary>
        public Il2CppSystem.Collections.Generic.List<Furniture> GetFurnituresWithBag(int mapId, bool withBasket, bool withStorage, bool onlyOpen) =>
            new(mapId == HomeMapId ? Agents.OfType<Furniture>() : []);
    }

    /// <summary>Every item, held by an owner on that owner's grid.</summary>
    public sealed class ItemManager : Il2CppSystem.Object
    {
        internal readonly List<ItemData> Items = new();
        /// <summary>Each owner's grid and weight limit (0: none).</summary>
        internal readonly Dictionary<long, (int Cols, int Rows, float WeightLimit)> Bags = new();
        internal long NextId = 1_000_000;

        public static bool IsExcludedFromCostPool(long ownerId) => false;

        public ItemData? GetItemData(long id) => Items.FirstOrDefault(item => item.InstanceId == id);

        public Il2List GetItemDataList(long ownerId) => new(Items.Where(item => item.OwnerId == ownerId));

        public bool TryGetTargetBagConfig(long ownerId, ref Vector2Int size, ref float maxWeight, ref bool isWeightLimited)
        {
            if (!Bags.TryGetValue(ownerId, out var bag)) return false;
            size = new Vector2Int(bag.Cols, bag.Rows);
            maxWeight = bag.WeightLimit;
            isWeightLimited = bag.WeightLimit > 0;
            return true;
        }

        public float GetBagCurrentWeight(long ownerId) => Items.Where(item => item.OwnerId == ownerId).Sum(WeightOf);

        /// <summary>A whole stack to the first free cells of the target's grid.</summary>
        public bool TryQuickMoveItem(long itemId, long fromOwnerId, long toOwnerId, bool merge, bool silent)
        {
            var item = GetItemData(itemId);
            return item != null && item.OwnerId == fromOwnerId && FreeCell(toOwnerId, item) is { } cell && Place(item, toOwnerId, cell);
        }

        /// <summary>A whole stack to one cell of the target's grid, refused when it does not fit there.</summary>
        public bool TryPlace(long itemId, long fromOwnerId, long toOwnerId, Vector2Int cell)
        {
            var item = GetItemData(itemId);
            return item != null && item.OwnerId == fromOwnerId && Fits(toOwnerId, item, cell.x, cell.y) && Place(item, toOwnerId, cell);
        }

        public bool VerifyItemUse(long itemId, int configId, out string reason)
        {
            var row = ConfigManager.Instance.Get_Config_Item(configId);
            reason = GetItemData(itemId) == null ? "no such item" : row == null || row.UseAction <= 0 || row.CantUse ? "cannot be used" : "";
            return reason == "";
        }

        /// <summary>The first free top-left cell where the item fits within the owner's grid and weight limit.</summary>
        public Vector2Int? FreeCell(long ownerId, ItemData item)
        {
            if (!Bags.TryGetValue(ownerId, out var bag)) return null;
            for (int y = 0; y < bag.Rows; y++)
                for (int x = 0; x < bag.Cols; x++)
                    if (Fits(ownerId, item, x, y)) return new Vector2Int(x, y);
            return null;
        }

        /// <summary>A new stack of the config for the owner, at its first free cell; null when it does not fit.</summary>
        public ItemData? Give(long ownerId, int configId, int count)
        {
            var row = ConfigManager.Instance.Get_Config_Item(configId);
            var item = new ItemData { InstanceId = NextId++, ItemConfigId = configId, ItemCount = count, ItemSize = row?.Size ?? new(1, 1), OwnerId = -1 };
            if (FreeCell(ownerId, item) is not { } cell) return null;
            Items.Add(item);
            Place(item, ownerId, cell);
            return item;
        }

        /// <summary>One unit is used up; the last one takes the stack with it.</summary>
        public void Use(ItemData item)
        {
            if (--item.ItemCount <= 0) Items.Remove(item);
        }

        public float WeightOf(ItemData item) =>
            ConfigManager.Instance.Get_Config_Item(item.ItemConfigId) is { } row
                ? ItemWeightRules.GetActualWeight(row, item.ItemCount, item.UseTimes, item.InstanceWeight) : 0f;

        private bool Fits(long ownerId, ItemData item, int x, int y)
        {
            if (!Bags.TryGetValue(ownerId, out var bag) || x < 0 || y < 0
                || x + item.ItemSize.x > bag.Cols || y + item.ItemSize.y > bag.Rows)
                return false;
            if (item.OwnerId != ownerId && bag.WeightLimit > 0 && GetBagCurrentWeight(ownerId) + WeightOf(item) > bag.WeightLimit)
                return false;
            return !Items.Any(other => other != item && other.OwnerId == ownerId
                && other.BagPos.x < x + item.ItemSize.x && x < other.BagPos.x + other.ItemSize.x
                && other.BagPos.y < y + item.ItemSize.y && y < other.BagPos.y + other.ItemSize.y);
        }

        private static bool Place(ItemData item, long ownerId, Vector2Int cell)
        {
            item.OwnerId = ownerId;
            item.BagPos = cell;
            return true;
        }
    }

    /// <summary>Sends an item to a cell of another owner's grid.</summary>
    public static class Ac_Item_ChangePos
    {
        public static void SendAction(long itemId, long fromOwnerId, long toOwnerId, Vector2Int cell) =>
            BattleLogicWorld.Instance._ItemManager.TryPlace(itemId, fromOwnerId, toOwnerId, cell);
    }

    public sealed class GameTimeManager : Il2CppSystem.Object
    {
        public int TotalSeconds;
        public int GetTotalSeconds() => TotalSeconds;
        public int GetDay() => TotalSeconds / 86400;
        public int GetHour24() => TotalSeconds / 3600 % 24;
    }

    /// <summary>A rescue's counters, as the game keeps them for her and for the boy.</summary>
    public abstract class RescueManager : Il2CppSystem.Object
    {
        public int RescueId, Tier, TierFloor, TierAnchorSeconds, StruggleState, StruggleDeadlineSeconds, CrisisIndex = -1;
        public int LastSendDay = -1, ConsecutiveSendDays, Affinity, Progress, ProgressMax, StruggleCount;
        public bool IsActive;
        public int crisisDeadlineDay = -1;

        public int GmGetActiveRescueId() => RescueId;
        public bool IsRescueActive() => IsActive;
        public int GmGetSurvivalTier() => Tier;
        public int GetTierFloor() => TierFloor;
        public int GmGetTierAnchorSeconds() => TierAnchorSeconds;
        public int GmGetStruggleState() => StruggleState;
        public int GmGetStruggleDeadlineSeconds() => StruggleDeadlineSeconds;
        public int GmGetActiveCrisisIndex() => CrisisIndex;
        public int GmGetLastSendDay() => LastSendDay;
        public int GmGetConsecutiveSendDays() => ConsecutiveSendDays;
        public int GmGetAffinity() => Affinity;
        public int GetLineProgressTotal() => Progress;
        public int GetLineProgressMax() => ProgressMax;
        public int GmGetStruggleCount() => StruggleCount;

        /// <summary>Config satiety times count, over the items.</summary>
        public float CalcBasketSatiety(Il2List items) =>
            items.Sum(item => (ConfigManager.Instance.Get_Config_Item(item.ItemConfigId)?.Satiety ?? 0f) * item.ItemCount);
    }

    public sealed class NeighborRescueManager : RescueManager { }

    public sealed class GirlCompanionManager : RescueManager { }

    public sealed class NeighborBasketReturnManager : Il2CppSystem.Object
    {
        public bool IsBasketBusy() => GameWorld.Current?.IsAway == true;
        public void ForceReturnNow() => GameWorld.Current?.ReturnBasket();
    }

    public sealed class NeighborMonologueManager : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PushMonologue(string text) => Console.WriteLine("she thinks: " + text);
    }

    public sealed class NeighborWishSnapshot : Il2CppSystem.Object
    {
        public bool active, wishPending, basketAway, dying, crisisActive;
        public Il2CppSystem.Collections.Generic.List<int> wishCats = new();
        public Il2CppSystem.Collections.Generic.List<string> wishNames = new();
        public int crisisCat, max, progress;
        public string crisisCatName = "";
    }

    public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
    {
        public AgentManager _AgentManager = new();
        public ItemManager _ItemManager = new();
        public GameTimeManager _GameTimeManager = new();
        public NeighborRescueManager? _NeighborRescueManager;
        public GirlCompanionManager? _GirlCompanionManager;
        public NeighborBasketReturnManager _NeighborBasketReturnManager = new();
        public NeighborMonologueManager _NeighborMonologueManager = new();

        public bool IsCurrentBehaviorInterruptible(Agent agent) => true;
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    public sealed class WebUI_BackpackUI { }

    public sealed class State_Web_BackpackUI : Il2CppSystem.Object
    {
        public bool IsDualBag;
        public long OwnerId_B;
        public GameCore.HotUpdate.Battle.Logic.NeighborWishSnapshot? NeighborWishSnap;
    }

    public sealed class WebUILayer : Il2CppSystem.Object
    {
        public Vuplex.WebView.CanvasWebViewPrefab canvasWebViewPrefab = new();
        public bool IsKeyboardEnabled { get; private set; }

        public void SetKeyboardEnabled(bool isEnabled)
        {
            IsKeyboardEnabled = isEnabled;
            Console.WriteLine("web UI keyboard " + (isEnabled ? "on" : "off"));
        }
    }

    public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        private readonly WebUILayer _layer = new();

        public WebUILayer GetWebUILayer() => _layer;

        /// <summary>Only the backpack screen is known here, open while the world says the basket is.</summary>
        public bool IsUIActive(Il2CppSystem.Type type) =>
            type == Il2CppType.Of<WebUI_BackpackUI>() && GameWorld.Current?.IsBasketOpen == true;

        public Il2CppSystem.Object? GetStateByUI(Il2CppSystem.Type type) =>
            IsUIActive(type) ? GameWorld.Current!.BackpackState() : null;
    }
}

namespace GameCore.Scripts
{
    public static class ImeGuard
    {
        public static bool IsEnabled { get; private set; }
        public static void SetEnabled(bool isEnabled) => IsEnabled = isEnabled;
    }
}
