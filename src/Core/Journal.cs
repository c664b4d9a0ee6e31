/*
 * Records basket sendings and returns as journal entries, and stores each entry as one
 * tab-separated line that can be read back. GiftWatch is fed successive BasketLook readings
 * through See and compares each one with the previous one to notice the basket leaving or coming
 * back. The LogEntry values it produces are written with ToLine and restored with Parse, which
 * rejects any line that does not match that format exactly.
 */
using System.Globalization;
using System.Text;

namespace NeighborBasket.Core;

// One thing the player saw, kept as a single tab-separated line.
public sealed record LogEntry(LogKind Kind, int Day, int Hour, string Text, int Progress = 0, int Affinity = 0)
{
    // One line per entry. A newline or tab inside the text is escaped rather than
    // kept, so the text can never start a line or a field of its own.
    public string ToLine() => string.Join("\t", Kind, Number(Day), Number(Hour), Number(Progress), Number(Affinity), Escape(Text));

    // `null` for a line it did not write.
    public static LogEntry? Parse(string? line)
    {
        // A null line gives a null array, which fails the length check below, just as a line with
        // too few or too many fields does.
        string[]? fields = line?.Split('\t');
        if (fields is not { Length: 6 }) return null;
        // Enum.TryParse also accepts numeric text such as "7", so IsDefined rejects numbers that
        // name no LogKind.
        if (!Enum.TryParse(fields[0], out LogKind kind) || !Enum.IsDefined(typeof(LogKind), kind)) return null;
        if (!Int(fields[1], out int day) || !Int(fields[2], out int hour) || !Int(fields[3], out int progress) || !Int(fields[4], out int affinity)) return null;
        return new LogEntry(kind, day, hour, Unescape(fields[5]), progress, affinity);
    }

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Only an optional leading sign is allowed, so surrounding spaces or group separators make the
    /// whole line unreadable.
    /// </summary>
    private static bool Int(string text, out int value) => int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Backslashes are doubled first so the escapes added after them stay unambiguous; carriage
    /// returns are dropped, so a CRLF inside the text comes back as a lone newline.
    /// </summary>
    private static string Escape(string? text) => (text ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n");

    private static string Unescape(string text)
    {
        StringBuilder kept = new(text.Length);
        for (int index = 0; index < text.Length; index++)
        {
            // A lone backslash at the very end is kept as it is.
            if (text[index] != '\\' || index + 1 >= text.Length) { kept.Append(text[index]); continue; }
            char next = text[++index];
            // Any other escaped character stands for itself, so a doubled backslash becomes one.
            kept.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next);
        }
        return kept.ToString();
    }
}

// One reading of the basket tab: whether the basket is away, what is in it,
// and the progress, affinity and time at that moment.
public sealed record BasketLook(bool IsAway, string Items, int Progress, int Affinity, int Day, int Hour);

// The basket tab over time: what was sent, and what came back, with the
// progress and affinity that came of a sending.
public sealed class GiftWatch
{
    private BasketLook? _last;      // the previous look; null until the tab has been seen
    private BasketLook? _beforeSend; // set when the basket goes away, cleared by the look after it
    private bool _isReturnPending;   // set when the basket comes back, until the look after it

    // At most one entry per look. `Sent` is written on the look after the basket
    // goes away, with what changed since; `Returned` on the look after it comes back.
    public IReadOnlyList<LogEntry> See(BasketLook look)
    {
        List<LogEntry> entries = new();
        // This is the look after a departure, and the deltas measure what the sending brought:
        // progress 10 and affinity 5 before, then 12 and 4 now, gives +2 and -1.
        if (_beforeSend is { } before)
        {
            _beforeSend = null;
            entries.Add(new LogEntry(LogKind.Sent, before.Day, before.Hour, before.Items,
                Progress: look.Progress - before.Progress, Affinity: look.Affinity - before.Affinity));
        }
        else if (_isReturnPending)
        {
            _isReturnPending = false;
            // If the basket is already away again by this look, no Returned entry is written.
            if (!look.IsAway) entries.Add(new LogEntry(LogKind.Returned, look.Day, look.Hour, look.Items));
        }
        if (_last is { } previous && previous.IsAway != look.IsAway)
        {
            // The items and values from before the departure are kept, stamped with the day and
            // hour the departure was seen.
            if (look.IsAway) _beforeSend = previous with { Day = look.Day, Hour = look.Hour };
            else _isReturnPending = true;
        }
        _last = look;
        return entries;
    }
}
