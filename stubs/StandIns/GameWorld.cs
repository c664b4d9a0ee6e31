/*
 * Part of the game stand-in: reads a world file (JSON) into the game's singletons, and does what
 * the game does when the basket is sent or comes back, when she thinks, when hours pass, when the
 * language changes and when the basket's screen opens or closes.
 */
using System.Text.Json;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;

namespace GameCore
{
    /// <summary>The game state a world file gives.</summary>
    public sealed class WorldFile
    {
        public string Save = "Slot1";
        public string Language = "en";
        public int Day = 1, Hour = 8, HomeMap = 1;
        public List<ItemConfig> Items = new();
        public List<FurnitureConfig> Furniture = new();
        public List<Piece> Home = new();
        public Piece Bag = new();
        public List<Stack> Stacks = new();
        public Rescue? Rescue;
        public Wish Wish = new();
        public Dictionary<string, string> Settings = new();
        public List<Gift> Gifts = new();
        public bool BasketOpen = true, StorageHub = true, Stacking = true;

        private static readonly JsonSerializerOptions Options = new()
        {
            IncludeFields = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public static WorldFile Read(string path) => JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(path), Options)!;
    }

    public sealed class ItemConfig
    {
        public int Id, Category, Value, Weight, StackLimit = 1;
        public float Satiety;
        public bool Forbidden;
        public Dictionary<string, string> Name = new();
        public int[] Size = [1, 1];
        public UseConfig? Use;
    }

    /// <summary>What using the item does: its action and the packages of item ids it gives.</summary>
    public sealed class UseConfig
    {
        public int Action;
        public bool CantUse;
        public List<List<int>> Packages = new();
    }

    public sealed class FurnitureConfig
    {
        public int Id;
        public Dictionary<string, string> Name = new();
        public int[] Grid = [5, 3];
        public float WeightLimit;
        public bool Basket;
    }

    public sealed class Piece
    {
        public long Id;
        public int Config;
        public int[] Grid = [6, 4];
    }

    public sealed class Stack
    {
        public long Id, Owner;
        public int Config, Count = 1, Uses, MaxUses;
        public int[] Cell = [0, 0];
    }

    public sealed class Rescue
    {
        public string Who = "girl";
        public int Id = 1, Tier, TierFloor, TierAnchor, StruggleState, StruggleDeadline, CrisisIndex = -1, CrisisDeadlineDay = -1;
        public int LastSendDay = -1, SendDays, Affinity, Progress, ProgressMax, Struggles;
        public bool Active = true;
    }

    public sealed class Wish
    {
        public bool Active = true, Pending;
        public List<int> Categories = new();
        public List<string> Names = new();
        public int? Crisis;
        public string CrisisName = "";
        public int Max, Progress;
    }

    public sealed class Gift
    {
        public int Config, Count = 1;
    }

    public sealed class GameWorld
    {
        public static GameWorld? Current { get; private set; }

        private GameWorld(WorldFile file) => File = file;

        public WorldFile File { get; }
        public bool IsAway { get; private set; }
        public bool IsBasketOpen { get; set; }
        public long BasketId { get; private set; }

        private static BattleLogicWorld World => BattleLogicWorld.Instance;
        private RescueManager? Her => (RescueManager?)World._NeighborRescueManager ?? World._GirlCompanionManager;

        /// <summary>Makes the game's managers from the file, as the game does when a save is loaded.</summary>
        public static GameWorld Start(WorldFile file)
        {
            var game = new GameWorld(file) { IsBasketOpen = file.BasketOpen };
            BaseSingleton<GameSaveManager>.Become(new GameSaveManager { gameSave = new GameSave { FileName = file.Save } });
            BaseSingleton<SettingManager>.Become(new SettingManager { Language = file.Language });
            var config = new ConfigManager();
            foreach (var item in file.Items)
            {
                config._Config_Item_Dict[item.Id] = new Config_Item
                {
                    ItemName = "item_" + item.Id, Category = item.Category, TradeValue = item.Value,
                    Weight = item.Weight, StackLimit = item.StackLimit, Satiety = item.Satiety, IsForbidden = item.Forbidden,
                    Size = new Vector2Int(item.Size[0], item.Size[1]), UseAction = item.Use?.Action ?? 0, CantUse = item.Use?.CantUse ?? false,
                };
                config.Local["item_" + item.Id] = item.Name;
                if (item.Use is not { } use) continue;
                var effect = new Config_Effect();
                for (int i = 0; i < use.Packages.Count; i++)
                {
                    int packageId = use.Action * 100 + i;
                    config.Packages[packageId] = new Config_Package { ItemIdList = new(use.Packages[i]) };
                    effect.ItemGetEnd.Add(packageId);
                }
                config.Effects[use.Action] = effect;
            }
            foreach (var furniture in file.Furniture)
            {
                config.Furniture[furniture.Id] = new Config_Furniture
                {
                    Name = "furniture_" + furniture.Id, Grid = new Vector2Int(furniture.Grid[0], furniture.Grid[1]),
                    WeightLimit = furniture.WeightLimit, IsBasket = furniture.Basket,
                };
                config.Local["furniture_" + furniture.Id] = furniture.Name;
            }
            foreach (var (key, value) in file.Settings)
                config._Config_GlobalSetting_Dict[key] = new Config_GlobalSetting { Key = key, Value = value };
            BaseSingleton<ConfigManager>.Become(config);

            var world = new BattleLogicWorld();
            world._AgentManager.HomeMapId = file.HomeMap;
            world._GameTimeManager.TotalSeconds = file.Day * 86400 + file.Hour * 3600;
            world._AgentManager.Agents.Add(new Character { InstanceId = file.Bag.Id });
            world._ItemManager.Bags[file.Bag.Id] = (file.Bag.Grid[0], file.Bag.Grid[1], 0f);
            foreach (var piece in file.Home)
            {
                var kind = config.Furniture[piece.Config];
                world._AgentManager.Agents.Add(new Furniture { InstanceId = piece.Id, AgentConfigId = piece.Config });
                world._ItemManager.Bags[piece.Id] = (kind.Grid.x, kind.Grid.y, kind.WeightLimit);
                if (kind.IsBasket) game.BasketId = piece.Id;
            }
            foreach (var stack in file.Stacks)
            {
                world._ItemManager.Items.Add(new ItemData
                {
                    InstanceId = stack.Id, OwnerId = stack.Owner, ItemConfigId = stack.Config, ItemCount = stack.Count,
                    UseTimes = stack.Uses, MaxUseTimes = stack.MaxUses, BagPos = new Vector2Int(stack.Cell[0], stack.Cell[1]),
                    ItemSize = config.Get_Config_Item(stack.Config)?.Size ?? new Vector2Int(1, 1),
                });
            }
            if (file.Rescue is { } rescue)
            {
                RescueManager her = rescue.Who == "boy" ? world._GirlCompanionManager = new() : world._NeighborRescueManager = new();
                (her.RescueId, her.IsActive, her.Tier, her.TierFloor, her.TierAnchorSeconds) =
                    (rescue.Id, rescue.Active, rescue.Tier, rescue.TierFloor, rescue.TierAnchor);
                (her.StruggleState, her.StruggleDeadlineSeconds, her.CrisisIndex, her.crisisDeadlineDay) =
                    (rescue.StruggleState, rescue.StruggleDeadline, rescue.CrisisIndex, rescue.CrisisDeadlineDay);
                (her.LastSendDay, her.ConsecutiveSendDays, her.Affinity, her.Progress, her.ProgressMax, her.StruggleCount) =
                    (rescue.LastSendDay, rescue.SendDays, rescue.Affinity, rescue.Progress, rescue.ProgressMax, rescue.Struggles);
            }
            BaseSingleton<BattleLogicWorld>.Become(world);
            BaseSingleton<ReduxUISystem>.Become(new ReduxUISystem());
            return Current = game;
        }

        /// <summary>The backpack screen in dual-bag mode with the basket, and her wish as the game snapshots it.</summary>
        public State_Web_BackpackUI BackpackState()
        {
            var wish = File.Wish;
            var snap = new NeighborWishSnapshot
            {
                active = wish.Active, wishPending = wish.Pending, basketAway = IsAway, dying = Her?.StruggleState == 2,
                wishCats = new(wish.Categories), wishNames = new(wish.Names), crisisActive = wish.Crisis != null,
                crisisCat = wish.Crisis ?? 0, crisisCatName = wish.CrisisName, max = wish.Max, progress = wish.Progress,
            };
            return new State_Web_BackpackUI { IsDualBag = true, OwnerId_B = BasketId, NeighborWishSnap = snap };
        }

        /// <summary>The basket goes to her with what it holds; its trade value lifts her progress by a fifth of it and her affinity by one.</summary>
        public void SendBasket()
        {
            if (IsAway) return;
            var items = World._ItemManager;
            var sent = items.Items.Where(item => item.OwnerId == BasketId).ToList();
            int value = sent.Sum(item => (ConfigManager.Instance.Get_Config_Item(item.ItemConfigId)?.TradeValue ?? 0) * item.ItemCount);
            foreach (var item in sent) items.Items.Remove(item);
            int gain = (int)Math.Round(value * 0.2);
            File.Wish.Progress += gain;
            var time = World._GameTimeManager;
            if (Her is { } her)
            {
                her.Progress += gain;
                her.Affinity += 1;
                int day = time.GetDay();
                her.ConsecutiveSendDays = her.LastSendDay == day - 1 ? her.ConsecutiveSendDays + 1 : her.LastSendDay == day ? her.ConsecutiveSendDays : 1;
                her.LastSendDay = day;
                her.TierAnchorSeconds = time.GetTotalSeconds();
            }
            IsAway = true;
            Console.WriteLine($"the basket went to her with {sent.Count} stack(s), +{gain} progress");
        }

        /// <summary>The basket comes home holding the gifts the world file lists.</summary>
        public void ReturnBasket()
        {
            if (!IsAway) return;
            IsAway = false;
            foreach (var gift in File.Gifts) World._ItemManager.Give(BasketId, gift.Config, gift.Count);
            Console.WriteLine($"the basket came home with {File.Gifts.Count} gift(s)");
        }

        public void Say(string text) => World._NeighborMonologueManager.PushMonologue(text);

        public void Wait(int hours) => World._GameTimeManager.TotalSeconds += hours * 3600;

        public void SetLanguage(string language) => SettingManager.Instance.Language = language;
    }
}
