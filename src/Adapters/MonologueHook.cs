/*
 * Copies each monologue line the game pushes into a concurrent queue, through a Harmony prefix on
 * PushMonologue. Apply installs the patch, Copy runs inside the game's call, and TryTake lets the
 * gift journal drain the queue one line at a time.
 */
using System;
using System.Collections.Concurrent;
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;

namespace NeighborBasket.Adapters;

// What she said, copied as the game pushes her monologue.
internal static class MonologueHook
{
    private static readonly ConcurrentQueue<string> Said = new();

    public static void Apply(Harmony harmony, Action<string> log)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(NeighborMonologueManager), nameof(NeighborMonologueManager.PushMonologue)),
                prefix: new HarmonyMethod(typeof(MonologueHook), nameof(Copy)));
            log("listening for her thoughts");
        }
        catch (Exception ex)
        {
            log("could not hook her thoughts, the gift log will not list them: " + ex.Message);
        }
    }

    // Runs ahead of the game's own method, so failing here must not keep her monologue from being
    // written. It only reads the text.
    private static void Copy(string text)
    {
        try
        {
            // Blank text is skipped and the trimmed text is queued. The queue stops at 100 lines,
            // so later lines are dropped while nothing drains it.
            if (!string.IsNullOrWhiteSpace(text) && Said.Count < 100)
            {
                Said.Enqueue(text.Trim());
            }
        }
        catch (Exception)
        {
        }
    }

    public static bool TryTake(out string text) => Said.TryDequeue(out text!);
}
