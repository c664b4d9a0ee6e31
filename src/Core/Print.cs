/*
 * Folds need, tracker and wish state into a 64-bit fingerprint by feeding each field, in a fixed
 * order, through one Mix step seeded from Start. Every overload reduces its value to a long, so
 * bools, floats and strings all end in the same xor, multiply and fold. The order of Mix calls is
 * part of the fingerprint, so reordering, adding or dropping a field changes every print, and both
 * ends must change together.
 */
using System;
using System.Collections.Generic;

namespace NeighborBasket.Core;

/// <summary>
/// A running hash that two processes can agree on.
///
/// It relies on nothing from the runtime, such as <c>GetHashCode()</c>, so both ends can recompute what the
/// other sent.
/// </summary>
public static class Print
{
    /// <summary>
    /// The seed every print begins from; Line and Wish both restart from it, so their results never
    /// depend on earlier calls.
    /// </summary>
    public const ulong Start = 14695981039346656037UL;

    public static ulong Mix(ulong print, long value)
    {
        print = (print ^ (ulong)value) * 11400714819323198485UL;
        // Folds the high 32 bits of the product back into the low half, so the low bits depend on
        // the whole product.
        return print ^ (print >> 32);
    }

    public static ulong Mix(ulong print, bool value) => Mix(print, value ? 1L : 0L);

    /// <summary>
    /// Mixes the raw bit pattern, so 0f and -0f give different prints.
    /// </summary>
    public static ulong Mix(ulong print, float value) => Mix(print, BitConverter.SingleToInt32Bits(value));

    // The length goes in as well as the characters because otherwise "ab" then "c" and "a" then "bc" fold to
    // the same stream.
    public static ulong Mix(ulong print, string? text)
    {
        // Null gets its own marker of -1, so it differs from the empty string, which mixes a
        // length of 0.
        if (text == null) return Mix(print, -1L);
        print = Mix(print, text.Length);
        // Each char is widened to long, so 'A' mixes 65.
        for (var i = 0; i < text.Length; i++) print = Mix(print, text[i]);
        return print;
    }

    /// <summary>
    /// The fields of a need and a tracker, plus the hours left until the tier drop and the struggle deadline.
    /// </summary>
    public static ulong Line(NeedState? need, Tracker? tracker)
    {
        ulong print = Start;

        if (need is { } n)
        {
            print = Mix(print, n.IsActive);
            print = Mix(print, n.Tier);
            print = Mix(print, n.TierFloor);
            print = Mix(print, n.TierAnchorSeconds);
            print = Mix(print, n.TierDropHours);
            print = Mix(print, n.StruggleState);
            print = Mix(print, n.StruggleDeadlineSeconds);
            print = Mix(print, n.HasCrisis);
            print = Mix(print, n.CrisisDeadlineDay);
            print = Mix(print, n.Day);
            print = Mix(print, n.Hour24);
            print = Mix(print, n.LastSendDay);
            print = Mix(print, n.ConsecutiveSendDays);
            print = Mix(print, n.StreakDays);
            print = Mix(print, n.SatietyMin);
            print = Mix(print, n.SatietyHigh);

            // Hours left are mixed as well as the stored deadline fields, so the print changes as
            // NowSeconds moves the countdown even when no stored field changes.
            print = Mix(print, Warnings.HoursToDrop(n));
            print = Mix(print, Warnings.HoursUntil(n.StruggleDeadlineSeconds, n.NowSeconds));
        }
        else
        {
            // The -2 and -3 markers make a missing need differ from a missing tracker, and make
            // either differ from one that is present.
            print = Mix(print, -2L);
        }

        if (tracker is { } t)
        {
            print = Mix(print, t.Affinity);
            print = Mix(print, t.EndingAt);
            print = Mix(print, t.Progress);
            print = Mix(print, t.ProgressMax);
            print = Mix(print, t.Streak);
            print = Mix(print, t.StreakDays);
            print = Mix(print, t.StrugglesLeft);
        }
        else
        {
            print = Mix(print, -3L);
        }

        return print;
    }

    /// <summary>
    /// The state and categories of a wish, and optionally the names by config id.
    /// </summary>
    public static ulong Wish(BasketWish wish, IReadOnlyDictionary<int, string>? names = null)
    {
        ulong print = Start;

        print = Mix(print, wish.IsActive);
        print = Mix(print, wish.IsPending);
        print = Mix(print, wish.IsAway);
        print = Mix(print, wish.IsDying);
        // A missing crisis category mixes -1.
        print = Mix(print, wish.CrisisCategory ?? -1);
        print = Mix(print, wish.StageLeft);

        // The count goes first, so a category list cannot run on into the names that follow and
        // collide.
        print = Mix(print, wish.Categories.Count);
        for (int i = 0; i < wish.Categories.Count; i++) print = Mix(print, wish.Categories[i]);

        // Without names the print stops here, so it differs from a print with an empty dictionary,
        // which still mixes a count of 0.
        if (names == null) return print;
        print = Mix(print, names.Count);
        // Entries are mixed in the dictionary's enumeration order, so equal names only give equal
        // prints when they enumerate in the same order.
        foreach (var (config, name) in names)
        {
            print = Mix(print, config);
            print = Mix(print, name);
        }

        return print;
    }
}
