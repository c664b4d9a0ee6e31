/*
 * Runs the basket session's Update once per Unity frame, on the game's main thread. Any exception
 * from it is caught so it never escapes into Unity, and repeats of the same failure are logged
 * only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NeighborBasket.Adapters;

/// <summary>
/// The nint constructor is the one Il2CppInterop uses to wrap the native object of an injected
/// MonoBehaviour.
/// </summary>
public sealed class BasketTicker(nint pointer) : MonoBehaviour(pointer)
{
    private const int MaxReportedFailures = 20;

    /// <summary>
    /// While this is null, each frame does nothing.
    /// </summary>
    internal static BasketSession? Session;

    private static readonly HashSet<string> ReportedFailures = [];

    internal static Action<string> Log = _ => { };

    private void Update()
    {
        try
        {
            Session?.Update();
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    private static void ReportFailure(Exception ex)
    {
        // A failure is new if its exception type and message are new, so a fault thrown every
        // frame logs once. After 20 distinct failures the set stops growing and nothing more is
        // logged.
        if (ReportedFailures.Count >= MaxReportedFailures
            || !ReportedFailures.Add(ex.GetType().FullName + ": " + ex.Message))
        {
            return;
        }

        Log("update failed (each distinct failure reported once): " + ex);
        if (ReportedFailures.Count == MaxReportedFailures)
        {
            Log($"{MaxReportedFailures} distinct update failures reported; further ones are not logged");
        }
    }
}
