/*
 * Hooks the web view's HandleMessageEmitted with a Harmony prefix. Messages that PageCommand
 * recognises as ours are parsed, queued and kept from the original method. A caller takes them
 * through TryTake, which hands back a shared Unknown command when the queue is empty. If checking
 * or parsing throws, the message is let through unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using HarmonyLib;
using NeighborBasket.Core;
using Vuplex.WebView.Internal;

namespace NeighborBasket.Adapters;

// How the page's Fill and Call back buttons reach the code that does them. Our messages are taken out
// of HandleMessageEmitted before the web view passes them on; every other message goes through as before.
internal static class PageMessages
{
    /// <summary>
    /// A concurrent queue, so the prefix can enqueue and TryTake can dequeue without a lock.
    /// </summary>
    private static readonly ConcurrentQueue<PageCommand> Queue = new();
    /// <summary>
    /// Handed out when the queue is empty, so the out value of TryTake is never null.
    /// </summary>
    private static readonly PageCommand Nothing = new PageCommand.Unknown("");
    /// <summary>
    /// An int rather than a bool, so Interlocked.Exchange can switch it from 0 to 1 exactly once.
    /// </summary>
    private static int _hasReportedFailure;
    private static Action<string> _log = _ => { };

    public static void Apply(Harmony harmony, Action<string> log)
    {
        _log = log;
        try
        {
            harmony.Patch(AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
                prefix: new HarmonyMethod(typeof(PageMessages), nameof(TakeOurs)));
            log("listening for basket button messages");
        }
        catch (Exception ex)
        {
            log("could not hook basket button messages, the Fill and Call back buttons will do nothing: " + ex.Message);
        }
    }

    public static bool TryTake(out PageCommand command)
    {
        if (Queue.TryDequeue(out var found))
        {
            command = found;
            return true;
        }
        command = Nothing;
        return false;
    }

    private static bool TakeOurs(string serializedMessage)
    {
        try
        {
            if (!PageCommand.IsOurs(serializedMessage))
            {
                // True lets the original HandleMessageEmitted run, so other messages reach their
                // listeners as before.
                return true;
            }
            Queue.Enqueue(PageCommand.Parse(serializedMessage));
            // False skips the original, so our messages reach their handlers only through the
            // queue.
            return false;
        }
        catch (Exception ex)
        {
            ReportOnce(ex);
            return true;
        }
    }

    // Reported once, which is enough for a real fault to read in the log.
    private static void ReportOnce(Exception ex)
    {
        if (Interlocked.Exchange(ref _hasReportedFailure, 1) == 0)
        {
            _log("reading a web UI message failed, it was passed on to the game (reported once): " + ex);
        }
    }
}
