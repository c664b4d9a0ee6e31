/*
 * Learns the offsets of a game list class's _items and _size fields through
 * RawDictionary.FieldOffset. Learn gives null when the class pointer is zero or either offset is 0
 * or below.
 */
using System;
using System.Runtime.InteropServices;
using GameCore.HotUpdate.Battle.Logic;

namespace NeighborBasket.Adapters;

// A game list read straight from its own storage: its items array and its size, found by field offset.
internal sealed class RawList
{
    private readonly nint _class;
    private readonly int _itemsOffset, _sizeOffset;
    private nint _itemsClass;

    private RawList(nint listClass, int itemsOffset, int sizeOffset)
    {
        _class = listClass;
        _itemsOffset = itemsOffset;
        _sizeOffset = sizeOffset;
    }

    public static RawList? Learn(nint listClass)
    {
        if (listClass == nint.Zero)
        {
            return null;
        }
        var items = RawDictionary.FieldOffset(listClass, "_items");
        var size = RawDictionary.FieldOffset(listClass, "_size");
        return items <= 0 || size <= 0 ? null : new RawList(listClass, items, size);
    }

    // Where an array's elements start: after its two-pointer header, its bounds and its length.
    public static readonly int ElementsAt = 4 * nint.Size;

    // An array's length, which sits just before its elements.
    public static long LengthOf(nint array) => Marshal.ReadIntPtr(array, ElementsAt - nint.Size);

    // The list's items array and size. False when the list is not of the learnt class, or its array
    // is not of the class first seen or is shorter than the size.
    public bool TryItems(nint list, out nint items, out int size)
    {
        items = nint.Zero;
        size = 0;
        if (list == nint.Zero || Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(list) != _class)
        {
            return false;
        }
        items = Marshal.ReadIntPtr(list, _itemsOffset);
        size = Marshal.ReadInt32(list, _sizeOffset);
        if (items == nint.Zero)
        {
            return size == 0;
        }
        var itemsClass = Il2CppInterop.Runtime.IL2CPP.il2cpp_object_get_class(items);
        _itemsClass = _itemsClass == nint.Zero ? itemsClass : _itemsClass;
        return itemsClass == _itemsClass && size >= 0 && size <= LengthOf(items);
    }
}
