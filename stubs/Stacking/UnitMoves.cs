/*
 * Small working replacement for the Stacking mod's one-unit move: one unit of a stack goes into
 * another owner's grid as a stack of its own.
 */
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace Stacking;

public static class UnitMoves
{
    /// <summary>True when one unit moved, false when it does not fit, null for an item not known.</summary>
    public static bool? MoveOne(long itemId, long fromOwnerId, long toOwnerId)
    {
        if (!BaseSingleton<BattleLogicWorld>.IsInstanceCreated) return null;
        var items = BattleLogicWorld.Instance._ItemManager;
        var item = items.GetItemData(itemId);
        if (item == null) return null;
        if (item.OwnerId != fromOwnerId) return false;
        if (item.ItemCount == 1) return items.TryQuickMoveItem(itemId, fromOwnerId, toOwnerId, false, false);

        var unit = items.Give(toOwnerId, item.ItemConfigId, 1);
        if (unit == null) return false;
        (unit.UseTimes, unit.MaxUseTimes, unit.InstanceWeight) = (item.UseTimes, item.MaxUseTimes, item.InstanceWeight);
        item.ItemCount--;
        return true;
    }
}
