/*
 * Learns where a game dictionary class keeps its entries array and its count, by looking up field
 * offsets through the IL2CPP runtime. Learn gives null when the class pointer is zero or either
 * offset is not usable. IsEntryArray checks an entries array's element type against the hashCode,
 * key and value layout that EntrySize and the offsets describe.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace NeighborBasket.Adapters;

// The game's string-to-setting table, read straight from its own storage. The layout is checked
// against what the game actually built, and is not used if it does not match.
internal sealed class RawDictionary
{
    private const int EntrySize = 24;   // hashCode at 0, key at 8, value at 16
    private const int KeyAt = 8, ValueAt = 16;

    private readonly nint _class;
    private readonly int _entriesOffset, _countOffset;
    private nint _entriesClass;

    private RawDictionary(nint dictionaryClass, int entriesOffset, int countOffset)
    {
        _class = dictionaryClass;
        _entriesOffset = entriesOffset;
        _countOffset = countOffset;
    }

    // Reads the two field offsets. `null` leaves the reads on the game's own path.
    public static RawDictionary? Learn(nint dictionaryClass)
    {
        if (dictionaryClass == nint.Zero)
        {
            return null;
        }
        var entries = FieldOffset(dictionaryClass, "_entries");
        var count = FieldOffset(dictionaryClass, "_count");
        // FieldOffset gives -1 for a missing field. An offset of 0 is refused as well.
        if (entries <= 0 || count <= 0)
        {
            return null;
        }
        return new RawDictionary(dictionaryClass, entries, count);
    }

    // The dictionary's used entries as key and value addresses. The entries array's class is checked
    // with IsEntryArray once, and must be that class from then on; free slots are skipped.
    public bool TryReadEntries(nint dictionary, List<(nint Key, nint Value)> into)
    {
        if (dictionary == nint.Zero || IL2CPP.il2cpp_object_get_class(dictionary) != _class)
        {
            return false;
        }
        var entries = Marshal.ReadIntPtr(dictionary, _entriesOffset);
        var count = Marshal.ReadInt32(dictionary, _countOffset);
        if (entries == nint.Zero)
        {
            return count == 0;
        }
        var entriesClass = IL2CPP.il2cpp_object_get_class(entries);
        if (_entriesClass == nint.Zero && IsEntryArray(entriesClass))
        {
            _entriesClass = entriesClass;
        }
        if (entriesClass != _entriesClass || count < 0 || count > RawList.LengthOf(entries))
        {
            return false;
        }
        for (var index = 0; index < count; index++)
        {
            var entry = entries + RawList.ElementsAt + index * EntrySize;
            // A free slot has a negative hashCode.
            if (Marshal.ReadInt32(entry) >= 0)
            {
                into.Add((Marshal.ReadIntPtr(entry, KeyAt), Marshal.ReadIntPtr(entry, ValueAt)));
            }
        }
        return true;
    }

    private static bool IsEntryArray(nint arrayClass)
    {
        // The element size must equal EntrySize before any field is looked up.
        if (IL2CPP.il2cpp_array_element_size(arrayClass) != EntrySize)
        {
            return false;
        }
        // The nested Entry type, whose fields hashCode/key/value are laid out against.
        var entry = IL2CPP.il2cpp_class_get_element_class(arrayClass);
        if (entry == nint.Zero)
        {
            return false;
        }
        var hash = FieldOffset(entry, "hashCode");
        if (hash != 0 && hash != 2 * nint.Size)   // 0 in the bare struct, or after a two-pointer object header
        {
            return false;
        }
        // Key and value must sit 8 and 16 bytes after hashCode, wherever hashCode starts. For
        // example, on 64-bit with hashCode at 16, key must be at 24 and value at 32.
        return FieldOffset(entry, "key") == hash + KeyAt && FieldOffset(entry, "value") == hash + ValueAt;
    }

    public static int FieldOffset(nint klass, string name)
    {
        var field = IL2CPP.GetIl2CppField(klass, name);
        // -1 means the class has no such field. Learn in both classes treats 0 or below as not
        // found.
        return field == nint.Zero ? -1 : (int)IL2CPP.il2cpp_field_get_offset(field);
    }
}
