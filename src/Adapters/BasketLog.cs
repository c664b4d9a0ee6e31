/*
 * Sends each message synchronously to the BepInEx source, as an error when HookFailure.Is accepts
 * it and as info otherwise, then hands it to a file writer. Write stamps the message with the UTC
 * time, queues it and signals an event. A single background thread started by the constructor
 * wakes, drains the queue into the file and flushes once per batch. That thread alone owns the
 * file handle, opening it lazily and dropping it after any failure.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using NeighborBasket.Core;

namespace NeighborBasket.Adapters;

/// <summary>
/// Everything the mod says, written two ways: to the BepInEx log, and to our own file at the given path,
/// so a player can read exactly what the basket did.
///
/// Writing is off the game's thread, on purpose. Writing inline would have every caller wait on the disk.
/// So <see cref="Write"/> only enqueues, and a background thread writes.
///
/// <b>This must never throw</b>: a logging failure must not be able to take the thing it is logging with it.
/// </summary>
internal sealed class BasketLog
{
    private readonly ManualLogSource _bepinex;
    private readonly string          _path;
    private readonly ConcurrentQueue<(DateTime at, string message)> _lines = new();
    private readonly AutoResetEvent  _wake = new(false);

    /// <summary>The open file. <b>Only ever touched on the write thread</b> - that is what lets
    /// <see cref="Write"/> stay lock-free.</summary>
    private StreamWriter? _file;

    public BasketLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path    = path;

        // IsBackground keeps this never-ending loop from holding the process open at exit.
        var writer = new Thread(WriteLoop) { IsBackground = true, Name = "NeighborBasket log" };
        writer.Start();
    }

    /// <summary>Logs the line, to the BepInEx log and to this mod's own file. Safe to call with anything.</summary>
    public void Write(string message)
    {
        try
        {
            if (HookFailure.Is(message)) _bepinex.LogError(message); else _bepinex.LogInfo(message);
        }
        catch (Exception)
        {
            // Swallowed: a logging failure must not swallow the game with it.
        }

        try
        {
            // The stamp is taken here, at the call, and made local only when written, so it shows
            // when the line was logged, not when the disk caught up. Enqueueing before Set means a
            // woken thread always finds the message.
            _lines.Enqueue((DateTime.UtcNow, message));
            _wake.Set();
        }
        catch (Exception)
        {
            // Swallowed, same reason.
        }
    }

    /// <summary>Drains the queue, forever, for the life of the game. Never throws - it *is* the logging, so
    /// it has no one left to report to.</summary>
    private void WriteLoop()
    {
        while (true)
        {
            try
            {
                // Several Sets fold into one wake, which is enough because the inner loop drains
                // everything queued, not just one line.
                _wake.WaitOne();

                while (_lines.TryDequeue(out var line))
                    AppendToFile($"{line.at.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff} {line.message}");

                // One flush per batch, so a burst of messages costs a single flush.
                if (_file != null) _file.Flush();
            }
            catch (Exception)
            {
                // One bad write must not kill the logger for the rest of the game.
                CloseFile();
            }
        }
    }

    /// <summary>Writes one line to the file, (re)opening it if need be. Never throws.
    ///
    /// Kept <i>open</i> between lines rather than opened per line.</summary>
    private void AppendToFile(string line)
    {
        try
        {
            // If OpenFile throws, _file stays null, this line is lost, and the next line tries
            // again.
            _file ??= OpenFile();
            _file.WriteLine(line);
        }
        catch (Exception)
        {
            // The file was unopenable, or a write to it failed - stop trying with *this* handle, so the next
            // line reopens.
            CloseFile();
        }
    }

    /// <summary>Opens the log for *appending*, sharing it with whatever else has it open too.</summary>
    private StreamWriter OpenFile()
        => new(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));

    /// <summary>Closes the log's file, if it is open. Only ever done from the write thread, so there is one
    /// writer at a time.</summary>
    private void CloseFile()
    {
        try { _file?.Dispose(); }
        catch (Exception) { }
        // Cleared even when Dispose threw, so the next append opens a fresh handle.
        _file = null;
    }
}
