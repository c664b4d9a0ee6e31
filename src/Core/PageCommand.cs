/*
 * Turns a message string into one typed command record: `Parse` checks the prefix, tries the
 * commands that carry arguments first, then matches the remaining text exactly against the fixed
 * commands, and returns `Unknown` for anything else.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace NeighborBasket.Core;

/// <summary>
/// `slmod|neighborbasket|&lt;command&gt;[|args…]` 形式のページからのメッセージを解釈する。
/// </summary>
public abstract record PageCommand
{
    public const string Prefix = "slmod|neighborbasket|";

    /// <summary>
    /// A private constructor means only the records nested here can derive, so the set of commands
    /// is closed.
    /// </summary>
    private PageCommand() { }

    public static bool IsOurs(string? message) =>
        message?.StartsWith(Prefix, StringComparison.Ordinal) == true;

    public static PageCommand Parse(string message)
    {
        if (!IsOurs(message)) return new Unknown(message);
        var parts = message![Prefix.Length..].Split('|');
        // For example, "add|5|all" gives Add(5, true); a non-positive or non-numeric id, or a
        // third part other than "one" or "all", falls through.
        if (parts.Length == 3 && parts[0] == "add" && Id(parts[1]) is { } add && parts[2] is "one" or "all")
            return new Add(add, parts[2] == "all");
        if (parts.Length == 2 && parts[0] == "take" && Id(parts[1]) is { } take) return new Take(take);
        if (parts.Length == 2 && parts[0] == "focus" && parts[1] is "0" or "1") return new Focus(parts[1] == "1");
        // Matches the whole text after the prefix, so "fill|x" becomes Unknown, while "app|new" is
        // matched as one literal.
        return message[Prefix.Length..] switch
        {
            "fill" => new Fill(), "fillmax" => new Fill(true), "callback" => new CallBack(), "putaway" => new PutAway(),
            "takeall" => new TakeAll(), "breakdown" => new BreakDown(), "app" => new App(), "app|new" => new App(true),
            "station" => new Station(), "station|new" => new Station(true), "ready" => new Ready(), "noscript" => new NoScript(), _ => new Unknown(message)
        };
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, and overflow or zero gives null; "007" is read
    /// as 7.
    /// </summary>
    private static long? Id(string text) =>
        long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0 ? id : null;

    public sealed record Fill(bool IsMax = false) : PageCommand;
    public sealed record CallBack : PageCommand;
    public sealed record PutAway : PageCommand;
    public sealed record Station(bool IsFresh = false) : PageCommand;
    public sealed record Add(long ItemId, bool IsWholeStack) : PageCommand;
    public sealed record Take(long ItemId) : PageCommand;
    public sealed record TakeAll : PageCommand;
    public sealed record BreakDown : PageCommand;
    public sealed record App(bool IsFresh = false) : PageCommand;
    public sealed record Ready : PageCommand;
    public sealed record NoScript : PageCommand;
    public sealed record Focus(bool IsOn) : PageCommand;
    /// <summary>
    /// Holds the full original message, prefix included.
    /// </summary>
    public sealed record Unknown(string Text) : PageCommand;
}
