/*
 * The host program: dotnet run --project stubs/Run -- [WORLD.json]. It starts the plug-in on the
 * world, runs about 60 frames a second, and takes lines from standard input; after each line it runs
 * about a second of frames, and after the last about six seconds more.
 */
using System.Collections.Concurrent;
using GameCore;
using NeighborBasket.Run;

var path = args.FirstOrDefault() ?? (File.Exists("stubs/Run/world.json") ? "stubs/Run/world.json" : Path.Combine(AppContext.BaseDirectory, "world.json"));
Host.Start(WorldFile.Read(path), "BepInEx");

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

while (!lines.IsCompleted)
{
    if (lines.TryTake(out var line))
    {
        Host.Line(line);
        Host.Frames(1);
    }
    else
    {
        Host.Frames(1.0 / 60);
    }
}
Host.Frames(6);
