/*
 * Learns the offsets of a game list class's _items and _size fields through
 * RawDictionary.FieldOffset. Learn gives null when the class pointer is zero or either offset is 0
 * or below.
 */
using System;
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
}
