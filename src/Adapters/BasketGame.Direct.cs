/*
 * The other part of BasketGame: the direct reader. Learn runs once: it learns the layout of the
 * game's item and furniture lists and the field offsets of an item and of a piece of furniture, and
 * turns the direct reader on only when every one was found. The readers walk a list's items array
 * in memory, keep what the wrapped loops beside them keep, and GiveUp on anything unexpected.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;

namespace NeighborBasket.Adapters;

internal sealed partial class BasketGame
{
    private int _furnitureIdAt;

    private void Learn()
    {
        if (_hasLearned)
            return;

        _hasLearned = true;
        _itemClass = Il2CppClassPointerStore<ItemData>.NativeClassPtr;
        var furnitureClass = Il2CppClassPointerStore<Furniture>.NativeClassPtr;
        _itemList = RawList.Learn(Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.List<ItemData>>.NativeClassPtr);
        _furnitureList = RawList.Learn(Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.List<Furniture>>.NativeClassPtr);
        if (_itemList == null || _furnitureList == null || _itemClass == nint.Zero || furnitureClass == nint.Zero)
            return;

        _instanceIdAt = RawDictionary.FieldOffset(_itemClass, "InstanceId");
        _ownerIdAt = RawDictionary.FieldOffset(_itemClass, "OwnerId");
        _configIdAt = RawDictionary.FieldOffset(_itemClass, "ItemConfigId");
        _countAt = RawDictionary.FieldOffset(_itemClass, "ItemCount");
        _sizeAt = RawDictionary.FieldOffset(_itemClass, "ItemSize");
        _posAt = RawDictionary.FieldOffset(_itemClass, "BagPos");
        _useTimesAt = RawDictionary.FieldOffset(_itemClass, "UseTimes");
        _maxUseTimesAt = RawDictionary.FieldOffset(_itemClass, "MaxUseTimes");
        _instanceWeightAt = RawDictionary.FieldOffset(_itemClass, "InstanceWeight");
        _furnitureIdAt = RawDictionary.FieldOffset(furnitureClass, "InstanceId");
        _agentConfigIdAt = RawDictionary.FieldOffset(furnitureClass, "AgentConfigId");
        // An object's fields all lie past its header, so an offset of 0 or below means not found.
        _isDirect = _instanceIdAt > 0 && _ownerIdAt > 0 && _configIdAt > 0 && _countAt > 0 && _sizeAt > 0 && _posAt > 0
            && _useTimesAt > 0 && _maxUseTimesAt > 0 && _instanceWeightAt > 0 && _furnitureIdAt > 0 && _agentConfigIdAt > 0;
    }

    /// <summary>
    /// The furniture list's pieces, kept as the wrapped loop keeps them; false after GiveUp.
    /// </summary>
    private bool TryFindFurnitureDirect(nint list, List<(long OwnerId, int ConfigId)> into, bool isStorage, int basketConfigId)
    {
        if (!_furnitureList.TryItems(list, out var items, out var size))
            return GiveUp("the furniture list");

        for (int i = 0; i < size; i++)
        {
            var furniture = Marshal.ReadIntPtr(items, RawList.ElementsAt + i * nint.Size);
            if (furniture != nint.Zero)
                Keep(into, Marshal.ReadInt64(furniture, _furnitureIdAt), Marshal.ReadInt32(furniture, _agentConfigIdAt), isStorage, basketConfigId);
        }

        return true;
    }

    /// <summary>
    /// The owner's items, with the filter ReadHeld uses; an element of another class gives up.
    /// </summary>
    private bool TryReadHeldDirect(nint list, long ownerId, List<Stamp> into)
    {
        if (!_itemList.TryItems(list, out var items, out var size))
            return GiveUp("an item list");

        for (int i = 0; i < size; i++)
        {
            var data = Marshal.ReadIntPtr(items, RawList.ElementsAt + i * nint.Size);
            if (data == nint.Zero)
                continue;
            if (IL2CPP.il2cpp_object_get_class(data) != _itemClass)
                return GiveUp("an item");

            int count = Marshal.ReadInt32(data, _countAt);
            if (Marshal.ReadInt64(data, _ownerIdAt) != ownerId || count <= 0)
                continue;

            into.Add(new Stamp
            {
                Pointer = data,
                Id = Marshal.ReadInt64(data, _instanceIdAt),
                OwnerId = ownerId,
                ConfigId = Marshal.ReadInt32(data, _configIdAt),
                Count = count,
                UseTimes = Marshal.ReadInt32(data, _useTimesAt),
                MaxUseTimes = Marshal.ReadInt32(data, _maxUseTimesAt),
                InstanceWeight = Marshal.ReadInt32(data, _instanceWeightAt),
                Width = Marshal.ReadInt32(data, _sizeAt),
                Height = Marshal.ReadInt32(data, _sizeAt + sizeof(int)),
                X = Marshal.ReadInt32(data, _posAt),
                Y = Marshal.ReadInt32(data, _posAt + sizeof(int)),
            });
        }

        return true;
    }
}
