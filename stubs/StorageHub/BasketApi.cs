/*
 * Small working replacement for the Storage Hub mod's basket call: each stack in the basket goes
 * into the first home storage piece that takes it, and a sentence says what was done.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace StorageHub;

public static class BasketApi
{
    /// <summary>What was put away, in a sentence; null while no world is loaded.</summary>
    public static string? PutAwayBasket()
    {
        if (!BaseSingleton<BattleLogicWorld>.IsInstanceCreated) return null;
        var agents = BattleLogicWorld.Instance._AgentManager;
        var items = BattleLogicWorld.Instance._ItemManager;
        var pieces = agents.GetFurnituresWithBag(agents.GetHomeMapId(), true, true, false).ToList();
        var basket = pieces.FirstOrDefault(piece => piece.AgentConfigId == NeighborRules.GetBasketFurnitureId());
        if (basket == null) return "There is no basket at home.";

        var stacks = items.GetItemDataList(basket.InstanceId).ToList();
        if (stacks.Count == 0) return "The basket is empty.";
        int moved = stacks.Count(stack => pieces.Any(piece =>
            piece != basket && items.TryQuickMoveItem(stack.InstanceId, basket.InstanceId, piece.InstanceId, true, false)));
        return moved == stacks.Count
            ? $"Put {moved} stack(s) from the basket into home storage."
            : $"Put {moved} of {stacks.Count} stacks from the basket into home storage; the rest did not fit.";
    }
}
