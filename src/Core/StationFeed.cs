/*
 * Suppresses repeat JSON: IsUnchanged lets a caller skip building a payload when its print matches
 * the last one, and Next decides whether a built payload must be written. Forget clears the stored
 * JSON, so the next payload is always written.
 */
namespace NeighborBasket.Core;

/// <summary>
/// Remembers the last JSON handed out so an identical one is not written again.
/// </summary>
public sealed class StationFeed
{
    private string? _last;
    private ulong _lastPrint;
    private bool _isPrintKnown;

    /// <summary>
    /// Whether a sync could be skipped because its print matches the last one this feed handed out.
    /// When <paramref name="isFresh"/> is set, the last JSON is given back to be sent again.
    /// </summary>
    public bool IsUnchanged(ulong print, bool isFresh, out string? resend)
    {
        resend = null;
        // Without a known print or a stored JSON, nothing can be skipped.
        if (!_isPrintKnown || _last == null || print != _lastPrint) return false;
        if (isFresh) resend = _last;
        return true;
    }

    /// <summary>
    /// The JSON that should be written now, or <c>null</c> when it matches the last one and is not fresh.
    /// </summary>
    public string? Next(string json, bool isFresh, ulong? print = null)
    {
        if (json == null) return null;
        // The print is recorded even when the JSON is then suppressed; calling without one makes
        // the next IsUnchanged return false.
        _isPrintKnown = print != null;
        _lastPrint = print ?? 0;
        // isFresh forces identical JSON to be written again.
        if (json == _last && !isFresh) return null;

        _last = json;
        return json;
    }

    public void Forget()
    {
        _last = null;
        _isPrintKnown = false;
    }
}
