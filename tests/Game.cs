/*
 * Builds the shared test fixture: Game points the plug-in's config at a fresh temporary folder,
 * starts the plug-in through the loader, then builds the world, and each test class calls Reset so
 * settings and spawned objects do not carry over between tests. Frames and Until drive the engine
 * loop by fixed steps or until a condition holds. ExampleProcess runs the example host as a
 * separate dotnet process, writes commands to its input and queues its output lines for tests to
 * wait on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BetterStaves.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterStaves.Tests;

/// <summary>One loader start and one game world for all tests, as the engine's state is global.</summary>
public sealed class Game
{
    internal readonly World World;
    internal readonly List<string> Log = new();
    internal BetterStavesPlugin Plugin;

    public Game()
    {
        // Set before Start, in a new folder per run, so the loader never reads a config file kept
        // from another run.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "BetterStaves.Tests", Guid.NewGuid().ToString("N"));
        Start();
        World = new World();
    }

    internal void Start()
    {
        // Single fails unless the loader yields exactly one plug-in; Start runs again after a test
        // destroys the plug-in, which replaces Plugin.
        Plugin = (BetterStavesPlugin)Chainloader.Start(typeof(BetterStavesPlugin).Assembly).Single();
        BetterStavesPlugin.Log.LogEvent += (_, e) => Log.Add(e.Data.ToString());
    }

    /// <summary>Puts every setting back to its default and clears what earlier casts left.</summary>
    internal void Reset()
    {
        foreach (var entry in new[] { BetterStavesPlugin.Dundr, BetterStavesPlugin.Frost, BetterStavesPlugin.Fracturing,
                     BetterStavesPlugin.Protection, BetterStavesPlugin.Trollstav })
            entry.Value = true;
        BetterStavesPlugin.ProtectionStyle.Value = "Glow";
        // Effects may hold objects already destroyed, which compare equal to null, so those are
        // skipped.
        foreach (GameObject effect in World.Effects.Where(e => e != null))
            Object.Destroy(effect);
        foreach (Character troll in World.Trolls())
            Object.Destroy(troll.gameObject);
        // Destroy is deferred until the loop runs it; flushing here makes the effects and trolls
        // really gone before the next test counts them.
        EngineLoop.DestroyPending();
        World.Effects.Clear();
        World.Player.m_skillRaises.Clear();
        World.Player.m_lastMessage = null;
        Log.Clear();
    }

    internal static void Frames(float seconds)
    {
        // Each tick advances 0.1 seconds, so Frames(2f) runs about twenty ticks.
        for (float left = seconds; left > 0f; left -= 0.1f)
            EngineLoop.Tick(0.1f);
    }

    /// <summary>Runs frames in real time until the network has brought the expected state.</summary>
    internal static void Until(Func<bool> done)
    {
        // The condition is checked before each tick, so a state that already holds costs no frame;
        // past 15 seconds the assertion fails the test.
        for (Stopwatch watch = Stopwatch.StartNew(); !done(); Thread.Sleep(10))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "timed out");
            EngineLoop.Tick(0.02f);
        }
    }
}

/// <summary>
/// Binds the name in [Collection("game")] to Game, so xUnit builds one Game for every test of both
/// classes.
/// </summary>
[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<Game>;

/// <summary>The example host in its own process, as a second game on this machine.</summary>
sealed class ExampleProcess : IDisposable
{
    readonly Process _process;
    readonly BlockingCollection<string> _lines = new();

    internal ExampleProcess(params string[] args)
    {
        ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BetterStaves.Example.dll"));
        // Each host gets its own new config folder through --config, so it never shares a config
        // file with this process or another host.
        foreach (string arg in args.Append("--config").Append(Path.Combine(Path.GetTempPath(), "BetterStaves.Tests", Guid.NewGuid().ToString("N"))))
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        // Output arrives on another thread; a null Data marks the end of the stream and is not
        // queued.
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                _lines.Add(e.Data);
        };
        _process.BeginOutputReadLine();
    }

    internal void Send(string line) => _process.StandardInput.WriteLine(line);

    internal string WaitFor(string text)
    {
        // Lines are consumed in order and non-matching ones are dropped, so a later WaitFor cannot
        // see them; the 15-second limit applies to each line awaited, not the whole search.
        while (_lines.TryTake(out string line, TimeSpan.FromSeconds(15)))
            if (line.Contains(text))
                return line;
        throw new TimeoutException(text);
    }

    /// <summary>
    /// Takes the last word of the host's announcement line, which lets a host started with "0"
    /// report the port it got.
    /// </summary>
    internal int Port => int.Parse(WaitFor("listening on port").Split(' ').Last());

    public void Dispose()
    {
        // Asks the host to exit through its input and kills it if it is still running after five
        // seconds.
        Send("quit");
        if (!_process.WaitForExit(5000))
            _process.Kill();
    }
}
