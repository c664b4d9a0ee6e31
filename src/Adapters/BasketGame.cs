/*
 * Reads the neighbour basket, the player's bag and the home storage furniture from the running
 * game world, and turns what they hold into a cached BasketStock with grid size, weights, values
 * and place names. Every read folds its inputs into a fingerprint seeded with _generation, so an
 * unchanged world returns the previous stock or contents string without rebuilding. FollowConfig
 * must run before item kinds are looked up, because it supplies the item table that KindOf reads.
 * A change of config or language clears every name and row cache and bumps the generation. The
 * remaining methods send moves, queue and start break-down actions on the leading role, and recall
 * the basket.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using Config_Item = GameCore.HotUpdate.Config_Item;
using NeighborBasket.Core;

namespace NeighborBasket.Adapters;

internal sealed partial class BasketGame
{
    /// <summary>
    /// Grid size kept when the bag config lookup fails or reports a non-positive size.
    /// </summary>
    private const int DefaultCols = 5;
    private const int DefaultRows = 3;

    /// <summary>
    /// Shared by all instances; resolved on the first OpenBasket call and reused after that.
    /// </summary>
    private static Il2CppSystem.Type _screenType;

    /// <summary>
    /// Taken from the config manager in FollowConfig; while it is null, KindOf finds no row and
    /// names fall back to "#" plus the id.
    /// </summary>
    private Il2CppSystem.Collections.Generic.Dictionary<int, Config_Item> _itemTable;
    private readonly Action<string> _log;
    /// <summary>
    /// Break-down verdict per item config id, failures included; cleared only when the config
    /// object changes, not on a language change.
    /// </summary>
    private readonly Dictionary<int, bool> _breakable = new();
    private readonly Dictionary<int, Kind> _kinds = new();
    private readonly Dictionary<int, string> _furnitureNames = new();
    private readonly Dictionary<long, Place> _places = new();

    private string _language = "";

    /// <summary>
    /// Address of the config manager last followed; a different address means the config was
    /// replaced and the caches are stale.
    /// </summary>
    private nint _configPointer;

    /// <summary>
    /// Last StationItem built for each item instance, kept with the stamp it came from so unchanged
    /// items skip the value and weight work.
    /// </summary>
    private readonly Dictionary<long, Row> _rows = new();
    private readonly List<Stamp> _stamps = new();
    private readonly List<Stamp> _basketStamps = new();
    /// <summary>
    /// Scratch list shared by ReadStock and HomeBasketId; each clears and refills it before use.
    /// </summary>
    private readonly List<(long OwnerId, int ConfigId)> _found = new();
    /// <summary>
    /// Seeded into every fingerprint, so bumping it in ForgetRows keeps an old stock or contents
    /// string from matching again.
    /// </summary>
    private int _generation;
    private string _contents = "";
    private IReadOnlyList<string> _items = Array.Empty<string>();
    private ulong _contentsPrint;
    private readonly List<long> _gone = new();
    /// <summary>
    /// Counts rebuilt stocks; rows not stamped with the current pass are dropped by Prune.
    /// </summary>
    private int _pass;

    private BasketStock _lastStock;

    private bool _hasLearned;
    /// <summary>
    /// Turned on by learning the memory layout and turned off for good by GiveUp; while off, only
    /// the game's wrapped objects are read.
    /// </summary>
    private bool _isDirect;
    private RawList _itemList;
    private RawList _furnitureList;
    private nint _itemClass;
    private int _instanceIdAt, _ownerIdAt, _configIdAt, _countAt, _sizeAt, _posAt;
    private int _useTimesAt, _maxUseTimesAt, _instanceWeightAt, _agentConfigIdAt;

    public BasketGame(Action<string> log) => _log = log;

    /// <summary>
    /// An unchanged key does nothing; any other key drops all cached names, rows and fingerprints
    /// through ForgetRows.
    /// </summary>
    public void SetLanguage(string key)
    {
        if (key == _language)
            return;

        _language = key;
        ForgetRows();
    }

    /// <summary>
    /// Returns null unless the backpack UI is active in dual-bag mode and its second owner is the
    /// basket furniture; the wish names are collected from the neighbour's snapshot.
    /// </summary>
    public BasketScreen OpenBasket()
    {
        var ui = GameSingleton.Existing<ReduxUISystem>();
        var type = _screenType ??= Il2CppType.Of<WebUI_BackpackUI>();
        if (ui == null || !ui.IsUIActive(type))
            return null;

        var backpackUI = ui.GetStateByUI(type)?.TryCast<State_Web_BackpackUI>();
        var agents = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager;
        if (backpackUI == null || agents == null || !backpackUI.IsDualBag)
            return null;

        var furniture = agents.GetAgent(backpackUI.OwnerId_B)?.TryCast<Furniture>();
        if (furniture == null || !IsBasket(furniture))
            return null;

        var wishNames = new Dictionary<int, string>();
        var wish = WishOf(backpackUI.NeighborWishSnap, wishNames);
        return new BasketScreen(backpackUI.OwnerId_B, wish, wishNames);
    }

    public BasketStock ReadStock(long basketId)
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var agents = world?._AgentManager;
        var items = world?._ItemManager;
        var config = GameSingleton.Existing<ConfigManager>();
        if (agents == null || items == null || config == null)
            return null;

        FollowConfig(config);

        string weightError = null;
        float maxWeight = 0f, currentWeight = 0f;
        int cols = DefaultCols, rows = DefaultRows;
        bool weigh = true;
        var pos = default(Vector2Int);
        float maxW = 0f;
        bool isWeightLimited = false;
        // The bag config call can throw; then weigh becomes false, weights stay 0, and the
        // message becomes part of the stock and its fingerprint.
        try
        {
            if (items.TryGetTargetBagConfig(basketId, ref pos, ref maxW, ref isWeightLimited))
            {
                // The game's rule, the basket's own: (0,0) is a bag with no grid picked for it.
                if (pos.x > 0 && pos.y > 0)
                {
                    cols = pos.x;
                    rows = pos.y;
                }

                // Weight is tracked only for a weight-limited bag with a positive limit; otherwise
                // both maxWeight and currentWeight stay 0.
                if (isWeightLimited && maxW > 0f)
                {
                    maxWeight = maxW;
                    currentWeight = items.GetBagCurrentWeight(basketId);
                }
            }
        }
        catch (Exception error)
        {
            weigh = false;
            weightError = error.Message;
        }

        // Stays 0 when there is no leading role; the player's bag is then neither read nor listed
        // as a place.
        long leadId = 0;
        _found.Clear();

        var leading = agents.GetLeadingRole();
        if (leading != null)
            leadId = leading.InstanceId;

        FindHomeStorage(agents, _found);

        // Every input that shapes the stock is mixed in, so a change to grid size, weight, lead id
        // or any storage owner alone forces a rebuild.
        ulong print = Print.Mix(Print.Start, _generation);
        print = Print.Mix(print, basketId);
        print = Print.Mix(print, cols);
        print = Print.Mix(print, rows);
        print = Print.Mix(print, maxWeight);
        print = Print.Mix(print, currentWeight);
        print = Print.Mix(print, weigh);
        print = Print.Mix(print, weightError);
        print = Print.Mix(print, leadId);

        _stamps.Clear();
        _basketStamps.Clear();
        if (leadId != 0)
            ReadHeld(items, leadId, _stamps);
        foreach (var place in _found)
        {
            print = Print.Mix(print, place.OwnerId);
            ReadHeld(items, place.OwnerId, _stamps);
        }
        ReadHeld(items, basketId, _basketStamps);

        foreach (var stamp in _stamps)
            print = stamp.MixInto(print);
        // The separator marks where storage ends and the basket begins, so stamps split
        // differently between the two lists give a different fingerprint.
        print = Print.Mix(print, -1L);
        foreach (var stamp in _basketStamps)
            print = stamp.MixInto(print);

        // When nothing changed, the same stock object is handed back and no rows are touched or
        // pruned.
        if (_lastStock is { } last && last.Print == print)
            return last;

        // Advanced only when rebuilding; RowOf stamps every row it returns with this pass.
        _pass++;
        var places = new List<Place>(_found.Count + 1);
        var storage = new List<StationItem>(_stamps.Count);
        var baskets = new List<StationItem>(_basketStamps.Count);
        var categories = new HashSet<int>();

        // The leader's place gets config id -1, which gives it an empty name in PlaceOf.
        if (leadId != 0)
            places.Add(PlaceOf(config, leadId, -1));
        foreach (var place in _found)
            places.Add(PlaceOf(config, place.OwnerId, place.ConfigId));

        foreach (var stamp in _stamps)
            storage.Add(RowOf(config, in stamp, false, weigh));

        foreach (var stamp in _basketStamps)
        {
            var row = RowOf(config, in stamp, true, weigh);
            baskets.Add(row);
            // Only basket rows feed the category set; storage rows do not.
            categories.Add(row.Category);
        }

        // Runs after both lists are built, so any row not returned by RowOf in this pass belongs
        // to an item that left every place read.
        Prune();

        return _lastStock = new(
            new(cols, rows, maxWeight, currentWeight, baskets, storage, places, leadId),
            categories, weightError, print);
    }

    /// <summary>
    /// Null when the world, the item manager or the basket's item list is missing.
    /// </summary>
    public float? BasketSatiety(long basketId)
    {
        var stock = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager?.GetItemDataList(basketId);
        return stock == null ? null : NeedReader.Satiety(stock);
    }

    /// <summary>
    /// Looks at all bag furniture on the home map, the basket included, and returns the first
    /// instance of the basket model; 0 when none exists or no basket model is configured.
    /// </summary>
    public long HomeBasketId()
    {
        var agents = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager;
        var basketModel = NeighborRules.GetBasketFurnitureId();
        if (agents == null || basketModel <= 0)
            return 0;

        _found.Clear();
        FindFurniture(agents, _found, false);
        foreach (var place in _found)
            if (place.ConfigId == basketModel)
                return place.OwnerId;

        return 0;
    }

    /// <summary>
    /// Returns "" for a zero id or a missing manager without touching the cached list. The
    /// fingerprint covers only config ids and counts, so moving an item within the basket does not
    /// rebuild.
    /// </summary>
    public string BasketContents(long basketId)
    {
        var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
        var config = GameSingleton.Existing<ConfigManager>();
        if (items == null || config == null || basketId == 0)
            return "";
        FollowConfig(config);

        _basketStamps.Clear();
        ReadHeld(items, basketId, _basketStamps);

        ulong print = Print.Mix(Print.Start, _generation);
        foreach (var stamp in _basketStamps)
        {
            print = Print.Mix(print, stamp.ConfigId);
            print = Print.Mix(print, stamp.Count);
        }
        if (print == _contentsPrint)
            return _contents;

        // Counts are summed per config id in id order: stacks (7,3), (7,2) and (4,1) give "<name
        // of 4> x1, <name of 7> x5".
        var totals = new SortedDictionary<int, int>();
        foreach (var stamp in _basketStamps)
            totals[stamp.ConfigId] = totals.TryGetValue(stamp.ConfigId, out var n) ? n + stamp.Count : stamp.Count;

        var list = new List<string>();
        foreach (var entry in totals)
            list.Add($"{KindOf(entry.Key).Name} x{entry.Value}");

        _contentsPrint = print;
        _items = list;
        return _contents = string.Join(", ", list);
    }

    /// <summary>
    /// The list built by the last BasketContents rebuild; empty until the first one.
    /// </summary>
    public IReadOnlyList<string> BasketItems => _items;

    public static void PlaceAt(Pick pick, long basketId) =>
        Ac_Item_ChangePos.SendAction(pick.Item.ItemId, pick.Item.OwnerId, basketId,
                                     new(pick.X, pick.Y));

    public HashSet<long> BasketItemIds(long basketId)
    {
        var set = new HashSet<long>();
        var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
        if (items == null)
            return set;

        foreach (var data in Held(items, basketId))
            set.Add(data.InstanceId);

        return set;
    }

    /// <summary>
    /// Refuses when the item is no longer held by fromOwnerId. A single-unit move is tried only for
    /// stacks above one; when MoveOne gives no answer, or the stack is a single unit, the game's
    /// quick move is used.
    /// </summary>
    public bool Move(long itemId, long fromOwnerId, long toOwnerId, bool isWholeStack)
    {
        var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
        var item = items?.GetItemData(itemId);
        if (items == null || item == null || item.OwnerId != fromOwnerId)
            return false;

        if (!isWholeStack && item.ItemCount > 1 && StackingUnits.MoveOne(itemId, fromOwnerId, toOwnerId) is { } moved)
            return moved;

        return items.TryQuickMoveItem(itemId, fromOwnerId, toOwnerId, true, false);
    }

    /// <summary>
    /// Each step moves one unit through MoveOneUnit and reports the id of what is left, so the next
    /// step works on the remaining stack.
    /// </summary>
    public int MoveUnits(long itemId, long fromOwnerId, long toOwnerId, int count) =>
        UnitSteps.Move(itemId, count, id => MoveOneUnit(id, fromOwnerId, toOwnerId));

    /// <summary>
    /// Refuses a stack of one, so this path never moves the last unit. Config id and grid position
    /// are read before the move because the original item may be gone afterwards.
    /// </summary>
    private static UnitStep MoveOneUnit(long itemId, long fromOwnerId, long toOwnerId)
    {
        var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
        var item = items?.GetItemData(itemId);
        if (items == null || item == null || item.OwnerId != fromOwnerId || item.ItemCount <= 1)
            return new(false, null);

        var configId = item.ItemConfigId;
        var pos = item.BagPos;

        if (StackingUnits.MoveOne(itemId, fromOwnerId, toOwnerId) != true)
            return new(false, null);

        return new(true, RestOf(items, itemId, fromOwnerId, configId, pos));
    }

    /// <summary>
    /// The original id is the rest while it still belongs to the owner; otherwise the item of the
    /// same config at the same grid cell is taken. Null when neither exists.
    /// </summary>
    private static long? RestOf(ItemManager items, long itemId, long ownerId, int configId, Vector2Int pos)
    {
        var item = items.GetItemData(itemId);
        if (item != null && item.OwnerId == ownerId)
            return itemId;

        foreach (var data in Held(items, ownerId))
        {
            if (data.ItemConfigId == configId && data.BagPos.x == pos.x && data.BagPos.y == pos.y)
                return data.InstanceId;
        }

        return null;
    }

    /// <summary>
    /// Null for an item with no units left; the name lookup needs FollowConfig first.
    /// </summary>
    public (long, int, string)? Find(long itemId)
    {
        var item = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager?.GetItemData(itemId);
        var config = GameSingleton.Existing<ConfigManager>();
        if (item == null || config == null || item.ItemCount <= 0)
            return null;

        FollowConfig(config);
        return (item.OwnerId, item.ItemConfigId, KindOf(item.ItemConfigId).Name);
    }

    /// <summary>
    /// Id of the leading role, or 0 when there is none.
    /// </summary>
    public long BagId() =>
        GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole()?.InstanceId ?? 0;

    /// <summary>
    /// A failing check is logged and cached as false, so it is logged once per config id until the
    /// config changes.
    /// </summary>
    public bool IsBreakable(ConfigManager config, int configId)
    {
        if (_breakable.TryGetValue(configId, out var known))
            return known;

        bool breakable = false;
        try
        {
            breakable = Breakdown.IsBreakable(ReadUse(config, configId));
        }
        catch (Exception error)
        {
            _log($"break-down check for config {configId} failed: {error.Message}");
        }

        _breakable[configId] = breakable;
        return breakable;
    }

    /// <summary>
    /// Null when the item has no use action, the effect is missing, or any output package is
    /// missing.
    /// </summary>
    private static UseInfo ReadUse(ConfigManager config, int configId)
    {
        var item = config.Get_Config_Item(configId);
        if (item == null || item.UseAction <= 0)
            return null;

        var effect = config.Get_Config_Effect(item.UseAction);
        if (effect == null)
            return null;

        // True when any stat start or end value, end buff, added or removed buff list, or point
        // reward is non-zero.
        bool hasEffect =
            effect.ItemSatietyStart != 0f || effect.ItemMoraleStart != 0f || effect.ItemStaminaStart != 0f ||
            effect.ItemHealthStart != 0f || effect.ItemVitalityStart != 0f ||
            effect.ItemSatietyEnd != 0f || effect.ItemMoraleEnd != 0f || effect.ItemStaminaEnd != 0f ||
            effect.ItemHealthEnd != 0f || effect.ItemVitalityEnd != 0f ||
            effect.ItemEndBuff01 != 0 || effect.ItemEndBuff02 != 0 ||
            (effect.EAddBuff?.Count ?? 0) > 0 || (effect.EDelBuff?.Count ?? 0) > 0 ||
            effect.PonitEnd != 0;

        bool hasRandom = false;
        var categories = new List<int>();
        var packages = effect.ItemGetEnd;
        for (int i = 0; packages != null && i < packages.Count; i++)
        {
            var package = config.Get_Config_Package(packages[i]);
            if (package == null)
                return null;

            if ((package.RandomID?.Count ?? 0) > 0)
                hasRandom = true;

            // One category per package item, with 0 for items the config does not know.
            for (int j = 0; package.ItemIdList != null && j < package.ItemIdList.Count; j++)
                categories.Add(config.Get_Config_Item(package.ItemIdList[j])?.Category ?? 0);
        }

        return new UseInfo(item.CantUse, item.UseAction, hasEffect, hasRandom, categories, item.StackLimit);
    }

    /// <summary>
    /// Queues the item's use action on the leading role only after the break-down rule and the
    /// game's own use check pass; nothing runs until StartLine.
    /// </summary>
    public bool LineUpBreakdown(long itemId)
    {
        var items = GameSingleton.Existing<BattleLogicWorld>()?._ItemManager;
        var leading = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole();
        var config = GameSingleton.Existing<ConfigManager>();
        var item = items?.GetItemData(itemId);
        if (items == null || leading == null || config == null || item == null)
            return false;

        int useAction = config.Get_Config_Item(item.ItemConfigId)?.UseAction ?? 0;
        if (useAction <= 0 || !IsBreakable(config, item.ItemConfigId))
            return false;

        if (!items.VerifyItemUse(itemId, item.ItemConfigId, out string reason))
        {
            _log($"break down: item {itemId} (config {item.ItemConfigId}) refused by the use check: {reason}");
            return false;
        }

        leading.AddLeadingRoleAction(useAction, itemId, Vector3.zero, Quaternion.identity);
        return true;
    }

    /// <summary>
    /// The queue is cleared only when the current behaviour may be interrupted; a failing check
    /// keeps it.
    /// </summary>
    public void ClearLine()
    {
        var world = GameSingleton.Existing<BattleLogicWorld>();
        var leading = world?._AgentManager?.GetLeadingRole();
        if (world == null || leading == null)
            return;

        try
        {
            if (!world.IsCurrentBehaviorInterruptible(leading))
                return;
        }
        catch (Exception error)
        {
            _log("break down: the interrupt check failed, the line is kept: " + error.Message);
            return;
        }

        leading.ClearLeadingRoleActionCache();
    }

    /// <summary>
    /// A start that throws clears the queue, so a half-started line is not left behind.
    /// </summary>
    public bool StartLine()
    {
        var leading = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.GetLeadingRole();
        if (leading == null)
            return false;

        try
        {
            leading.DoLeadingRoleActionCache();
            return true;
        }
        catch (Exception error)
        {
            _log($"break down: starting the line failed: {error}");
            leading.ClearLeadingRoleActionCache();
            return false;
        }
    }

    /// <summary>
    /// False when the return manager is missing.
    /// </summary>
    public bool IsBasketAway() =>
        GameSingleton.Existing<BattleLogicWorld>()?._NeighborBasketReturnManager?.IsBasketBusy() ?? false;

    /// <summary>
    /// Forces a return only while the basket is busy; returns false otherwise.
    /// </summary>
    public bool CallBack()
    {
        var returns = GameSingleton.Existing<BattleLogicWorld>()?._NeighborBasketReturnManager;
        if (returns == null || !returns.IsBasketBusy())
            return false;

        returns.ForceReturnNow();
        return true;
    }

    /// <summary>
    /// A cached row is reused only when the stamp, the basket flag and the weigh flag all match.
    /// Value is count times trade value times effective uses, rounded, then scaled by the fuel
    /// rule: 3 units at 10 with 0.5 uses give 15 before scaling. Value and weight are clamped to at
    /// least 0 and size to at least 1.
    /// </summary>
    private StationItem RowOf(ConfigManager config, in Stamp stamp, bool isInBasket, bool weigh)
    {
        if (_rows.TryGetValue(stamp.Id, out var known) && known.IsInBasket == isInBasket && known.Weigh == weigh
            && known.Stamp.Equals(in stamp))
        {
            known.SeenAt = _pass;
            return known.Item;
        }

        var kind = KindOf(stamp.ConfigId);
        var row = kind.Row;
        int category = kind.Category;
        int value = 0;
        int itemWeight = 0;
        if (row != null)
        {
            float trade = stamp.Count * row.TradeValue
                * ItemValueDisplayHelper.GetEffectiveTradeUses(new ItemData(stamp.Pointer), row);
            value = NeighborRules.ApplyFuelValueScale(category, (int)Math.Round(trade));
            if (weigh)
                itemWeight = Math.Max(0, ItemWeightRules.GetActualWeight(row, stamp.Count, stamp.UseTimes, stamp.InstanceWeight));
        }

        var item = new StationItem(stamp.Id, stamp.OwnerId, stamp.ConfigId, kind.Name, kind.Icon, category,
            Math.Max(0, value), stamp.Count, itemWeight, Math.Max(1, stamp.Width), Math.Max(1, stamp.Height),
            kind.IsForbidden, stamp.X, stamp.Y, isInBasket && IsBreakable(config, stamp.ConfigId));
        _rows[stamp.Id] = new Row { Stamp = stamp, IsInBasket = isInBasket, Weigh = weigh, Item = item, SeenAt = _pass };
        return item;
    }

    private void Prune()
    {
        _gone.Clear();
        foreach (var entry in _rows)
            if (entry.Value.SeenAt != _pass)
                _gone.Add(entry.Key);

        foreach (var id in _gone)
            _rows.Remove(id);
    }

    /// <summary>
    /// Cached by instance id; the leader's place is named "".
    /// </summary>
    private Place PlaceOf(ConfigManager config, long id, int configId)
    {
        if (_places.TryGetValue(id, out var known))
            return known;

        var place = new Place(id, configId < 0 ? "" : FurnitureName(config, id, configId));
        _places[id] = place;
        return place;
    }

    /// <summary>
    /// A new config address clears the break-down cache and everything ForgetRows clears, because
    /// cached rows hold the old config's data.
    /// </summary>
    private void FollowConfig(ConfigManager config)
    {
        if (config.Pointer == _configPointer && _itemTable != null)
            return;

        _configPointer = config.Pointer;
        _itemTable = config._Config_Item_Dict;
        _breakable.Clear();
        ForgetRows();
    }

    /// <summary>
    /// Also drops the last stock and the contents fingerprint, and bumps the generation so
    /// fingerprints built before cannot match.
    /// </summary>
    private void ForgetRows()
    {
        _kinds.Clear();
        _furnitureNames.Clear();
        _places.Clear();
        _rows.Clear();
        _lastStock = null;
        _contentsPrint = 0;
        _generation++;
    }

    /// <summary>
    /// Cached per config id; without a config manager the name is "#" plus the id.
    /// </summary>
    private Kind KindOf(int configId)
    {
        if (_kinds.TryGetValue(configId, out var known))
            return known;

        var config = GameSingleton.Existing<ConfigManager>();
        Config_Item row = null;
        if (_itemTable != null && _itemTable.TryGetValue(configId, out var found))
            row = found;

        var kind = new Kind(row, config == null ? "#" + configId : ItemName(config, row, configId),
            row?.WebIcon ?? "", row?.Category ?? 0, NeighborRules.IsBasketForbidItem(configId));
        _kinds[configId] = kind;
        return kind;
    }

    /// <summary>
    /// Localised text wins only when it differs from its key; next comes ItemName_Local, then the
    /// raw key, then "#" plus the id.
    /// </summary>
    private static string ItemName(ConfigManager config, Config_Item row, int configId)
    {
        if (row == null)
            return "#" + configId;

        var key = row.ItemName;
        var local = string.IsNullOrEmpty(key) ? null : config.GetLocalTxt(key);
        if (!string.IsNullOrEmpty(local) && local != key)
            return local;
        if (!string.IsNullOrEmpty(row.ItemName_Local))
            return row.ItemName_Local;
        if (!string.IsNullOrEmpty(key))
            return key;

        return "#" + configId;
    }

    /// <summary>
    /// Names are cached per model, but an unnamed model falls back to "#" plus the instance id, so
    /// two unnamed pieces of one model get different labels.
    /// </summary>
    private string FurnitureName(ConfigManager config, long instanceId, int configId)
    {
        if (!_furnitureNames.TryGetValue(configId, out var name))
        {
            var key = config.Get_Config_Furniture(configId)?.Name;
            var local = string.IsNullOrEmpty(key) ? null : config.GetLocalTxt(key);
            name = !string.IsNullOrEmpty(local) && local != key ? local : string.IsNullOrWhiteSpace(key) ? null : key;
            _furnitureNames[configId] = name;
        }

        return name ?? "#" + instanceId;
    }

    private void FindHomeStorage(AgentManager agents, List<(long OwnerId, int ConfigId)> into) =>
        FindFurniture(agents, into, true);

    /// <summary>
    /// The direct reader is tried first; KeepAlive keeps the wrapped list alive while its address
    /// was in use. If the direct read fails, the list is cleared and rebuilt from the wrapped
    /// objects.
    /// </summary>
    private void FindFurniture(AgentManager agents, List<(long OwnerId, int ConfigId)> into, bool isStorage)
    {
        var furnitures = agents.GetFurnituresWithBag(agents.GetHomeMapId(), true, true, false);
        if (furnitures == null)
            return;

        int basketConfigId = NeighborRules.GetBasketFurnitureId();
        Learn();
        if (_isDirect && TryFindFurnitureDirect(furnitures.Pointer, into, isStorage, basketConfigId))
        {
            GC.KeepAlive(furnitures);
            return;
        }

        into.Clear();
        for (int i = 0; i < furnitures.Count; i++)
        {
            var furniture = furnitures[i];
            if (furniture != null)
                Keep(into, furniture.InstanceId, furniture.AgentConfigId, isStorage, basketConfigId);
        }
    }

    private static void Keep(List<(long OwnerId, int ConfigId)> into, long id, int configId, bool isStorage, int basketConfigId)
    {
        // Storage skips the basket model and any owner excluded from the cost pool; && binds
        // before ||, so the exclusion test applies even without a basket model.
        if (isStorage && (basketConfigId > 0 && configId == basketConfigId || ItemManager.IsExcludedFromCostPool(id)))
            return;

        into.Add((id, configId));
    }

    /// <summary>
    /// Appends to into; start is remembered so a failed direct read removes only its own entries
    /// and keeps stamps already collected for other owners.
    /// </summary>
    private void ReadHeld(ItemManager items, long ownerId, List<Stamp> into)
    {
        var held = items.GetItemDataList(ownerId);
        if (held == null)
            return;

        Learn();
        int start = into.Count;
        if (_isDirect && TryReadHeldDirect(held.Pointer, ownerId, into))
        {
            GC.KeepAlive(held);
            return;
        }

        into.RemoveRange(start, into.Count - start);
        for (int i = 0; i < held.Count; i++)
        {
            var data = held[i];
            // Entries that are null, held by another owner or empty are skipped; Held uses the
            // same filter.
            if (data == null || data.OwnerId != ownerId || data.ItemCount <= 0)
                continue;

            var size = data.ItemSize;
            var pos = data.BagPos;
            into.Add(new Stamp
            {
                Pointer = data.Pointer,
                Id = data.InstanceId,
                OwnerId = ownerId,
                ConfigId = data.ItemConfigId,
                Count = data.ItemCount,
                UseTimes = data.UseTimes,
                MaxUseTimes = data.MaxUseTimes,
                InstanceWeight = data.InstanceWeight,
                Width = size.x,
                Height = size.y,
                X = pos.x,
                Y = pos.y,
            });
        }
    }

    /// <summary>
    /// Switches this instance to the wrapped objects for good and returns false, so a direct reader
    /// can report failure through it.
    /// </summary>
    private bool GiveUp(string what)
    {
        _isDirect = false;
        _log("reading " + what + " straight from memory found something unexpected, the game's objects are read from now on");
        return false;
    }

    private static bool IsBasket(Furniture furniture)
    {
        int basketConfigId = NeighborRules.GetBasketFurnitureId();
        return basketConfigId > 0 && furniture != null && furniture.AgentConfigId == basketConfigId;
    }

    /// <summary>
    /// Read lazily, so the game's list is walked only as far as the caller enumerates.
    /// </summary>
    private static IEnumerable<ItemData> Held(ItemManager items, long ownerId)
    {
        var held = items.GetItemDataList(ownerId);
        for (int i = 0; held != null && i < held.Count; i++)
        {
            var data = held[i];
            if (data != null && data.OwnerId == ownerId && data.ItemCount > 0)
                yield return data;
        }
    }

    /// <summary>
    /// Names are paired with categories by index, and a wish with no matching name gets none. The
    /// remaining amount is max minus progress, clamped at 0: max 10 and progress 12 give 0, and max
    /// 0 always gives 0.
    /// </summary>
    private static BasketWish WishOf(NeighborWishSnapshot snap, Dictionary<int, string> names)
    {
        if (snap == null)
            return BasketWish.None;

        var cats = new List<int>();
        for (int i = 0; snap.wishCats != null && i < snap.wishCats.Count; i++)
        {
            cats.Add(snap.wishCats[i]);
            if (snap.wishNames != null && i < snap.wishNames.Count)
                names[snap.wishCats[i]] = snap.wishNames[i];
        }

        if (snap.crisisActive && !string.IsNullOrEmpty(snap.crisisCatName))
            names[snap.crisisCat] = snap.crisisCatName;

        return new(snap.active, snap.wishPending, snap.basketAway, snap.dying,
                   cats, snap.crisisActive ? snap.crisisCat : null,
                   snap.max > 0 ? Math.Max(0, snap.max - snap.progress) : 0);
    }

    private sealed record Kind(Config_Item Row, string Name, string Icon, int Category, bool IsForbidden);

    /// <summary>
    /// Plain field copy of one held item; Pointer takes no part in Equals or MixInto, so a row is
    /// reused when only the address differs.
    /// </summary>
    private struct Stamp
    {
        public nint Pointer;
        public long Id;
        public long OwnerId;
        public int ConfigId;
        public int Count;
        public int UseTimes;
        public int MaxUseTimes;
        public int InstanceWeight;
        public int Width;
        public int Height;
        public int X;
        public int Y;

        public bool Equals(in Stamp other) =>
            Id == other.Id && OwnerId == other.OwnerId && ConfigId == other.ConfigId && Count == other.Count
            && UseTimes == other.UseTimes && MaxUseTimes == other.MaxUseTimes && InstanceWeight == other.InstanceWeight
            && Width == other.Width && Height == other.Height && X == other.X && Y == other.Y;

        public ulong MixInto(ulong print)
        {
            print = Print.Mix(print, Id);
            print = Print.Mix(print, OwnerId);
            print = Print.Mix(print, ConfigId);
            print = Print.Mix(print, Count);
            print = Print.Mix(print, UseTimes);
            print = Print.Mix(print, MaxUseTimes);
            print = Print.Mix(print, InstanceWeight);
            print = Print.Mix(print, Width);
            print = Print.Mix(print, Height);
            print = Print.Mix(print, X);
            return Print.Mix(print, Y);
        }
    }

    /// <summary>
    /// Cache entry for RowOf; SeenAt holds the last pass that returned this row.
    /// </summary>
    private sealed class Row
    {
        public Stamp Stamp;
        public bool IsInBasket;
        public bool Weigh;
        public StationItem Item;
        public int SeenAt;
    }
}
