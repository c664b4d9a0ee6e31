/*
 * Runs the built host program as its own process on a copy of the test world with Storage Hub
 * switched off. It sends one page message and checks the printed output and the log file left in
 * the working folder.
 */
using System.Diagnostics;
using Xunit;

namespace NeighborBasket.Tests;

/// <summary>The host program as a person starts it, in a process of its own, on a world without Storage Hub.</summary>
public sealed class HostProgramTests
{
    [Fact]
    public void To_storage_without_storage_hub_says_it_needs_it()
    {
        var folder = Directory.CreateTempSubdirectory("neighbor-basket-host-").FullName;
        // The replace needs this exact text in world.json; with other spacing the copy keeps
        // Storage Hub and the assertions fail.
        File.WriteAllText(Path.Combine(folder, "world.json"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.json"))
            .Replace("\"storageHub\": true", "\"storageHub\": false"));
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            [Path.Combine(AppContext.BaseDirectory, "Run.dll"), "world.json"])
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true,
        };

        using var host = Process.Start(start)!;
        host.StandardInput.WriteLine("slmod|neighborbasket|putaway");
        // Closing input ends what the host reads, and the test relies on the host then exiting;
        // without the close, ReadToEnd would keep waiting.
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.Contains("(Storage Hub not found)", output);
        Assert.Contains("toast (Warning) Neighbor Basket: To storage needs Storage Hub.", output);
        Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "neighbor-basket.log")));
    }
}
