/*
 * Keeps one save's list of log entries. FollowSave points the list at whatever save is loaded, and
 * See appends the monologue lines waiting in the queue and the gifts the watch reports. Each entry
 * is appended to the save's text file at once and kept in memory up to KeepLines. Version rises on
 * every change so a reader can tell when to redraw. A save switch also empties the monologue
 * queue, so lines pushed before the switch are dropped rather than filed under the new save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NeighborBasket.Core;

namespace NeighborBasket.Adapters;

// Each save's gift history. Keyed by the save's FileName, so the same save re-opens with its log and a
// new save starts empty. One line per gift in <save>.txt, kept to the latest 1000.
internal sealed class GiftJournal(string folder, Action<string> log)
{
    private const int KeepLines = 1000;
    /// <summary>
    /// Load keeps the newest 1000 parsed lines either way, but rewrites the file only above 1200.
    /// For example, a file of 1100 lines loads 1000 entries and stays 1100 lines long on disk.
    /// </summary>
    private const int TrimAtLines = 1200;

    private readonly string _folder = folder;
    private readonly Action<string> _log = log;
    private readonly List<LogEntry> _entries = [];
    private string? _saveKey;
    private GiftWatch _watch = new();
    private bool _hasReportedWriteFailure;

    // Counts changes so the panel redraws only when something new was said or written.
    public int Version { get; private set; }
    public IReadOnlyList<LogEntry> Entries => _entries;

    // Follows the save that is loaded. Switching to another save loads that one's history and stops
    // giving this one progress.
    public bool FollowSave()
    {
        var key = SaveSlot.CurrentKey();
        // Same save as last time, so nothing is reloaded; the result still says whether a save is
        // loaded.
        if (key == _saveKey)
        {
            return key is not null;
        }
        _saveKey = key;
        // A new watch, so nothing the old one remembered from the previous save carries over.
        _watch = new GiftWatch();
        _entries.Clear();
        Version++;
        while (MonologueHook.TryTake(out _)) { }
        if (key is not null)
        {
            Load();
        }

        return key is not null;
    }

    public void See(BasketLook look)
    {
        while (MonologueHook.TryTake(out var text))
        {
            // Said lines carry zero progress and affinity. They take the day and hour of the
            // current look, not of the moment they were pushed.
            Add(new LogEntry(LogKind.Said, look.Day, look.Hour, text, 0, 0));
        }

        foreach (var entry in _watch.See(look))
        {
            Add(entry);
            _log($"gift log: {entry.Kind} day {entry.Day} {entry.Hour}:00 [{entry.Text}] progress {entry.Progress:+0;-0;0}, affinity {entry.Affinity:+0;-0;0}");
        }
    }

    private string FilePath() => Path.Combine(_folder, Safe(_saveKey ?? "none") + ".txt");

    private void Load()
    {
        try
        {
            var path = FilePath();
            if (!File.Exists(path))
            {
                return;
            }
            var lines = File.ReadAllLines(path);
            // OfType drops lines that Parse turned into null, and then only the newest KeepLines
            // entries are kept.
            _entries.AddRange(lines.Select(LogEntry.Parse).OfType<LogEntry>().TakeLast(KeepLines));
            if (lines.Length > TrimAtLines)
            {
                File.WriteAllLines(path, _entries.Select(entry => entry.ToLine()));
            }
        }
        catch (Exception ex)
        {
            _log("reading the gift log failed, it starts empty for this save: " + ex.Message);
        }
    }

    private void Add(LogEntry entry)
    {
        _entries.Add(entry);
        Version++;
        // Trimming from the front keeps the newest entries in memory. The file keeps every
        // appended line until a later Load rewrites it.
        if (_entries.Count > KeepLines)
        {
            _entries.RemoveRange(0, _entries.Count - KeepLines);
        }
        try
        {
            Directory.CreateDirectory(_folder);
            File.AppendAllText(FilePath(), entry.ToLine() + Environment.NewLine);
        }
        catch (Exception ex)
        {
            // The entry stays in memory even when the append fails, so it is still listed for this
            // session.
            if (!_hasReportedWriteFailure)
            {
                _log("writing the gift log failed (reported once): " + ex.Message);
            }
            _hasReportedWriteFailure = true;
        }
    }

    private static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Characters not allowed in a file name, plus slashes and the colon, become '_'. For
        // example, "a/b:c" gives the file "a_b_c.txt".
        return new string(name.Select(character => bad.Contains(character) || character is '/' or '\\' or ':' ? '_' : character).ToArray());
    }
}
