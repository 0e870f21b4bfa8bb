/*
 * The host's part of the example: the loader starts the plug-in, the game builds its world, then
 * commands from standard input, one a line, stand for what a player does. The world runs in real
 * time between commands, as the game does.
 *
 *   dotnet run --project example -- [server PORT | client HOST:PORT [--vanilla]] [--config DIR]
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterStaves.Example;

internal static class Program
{
    /// <summary>
    /// Step of game time for each tick of a "wait" command. For example, "wait 1" runs about ten
    /// ticks, checking the remaining time after each subtraction.
    /// </summary>
    const float FrameTime = 0.1f;
    /// <summary>
    /// Filled by the log listener with only the events whose source is the plug-in's name. It is
    /// never cleared, so each "show" prints the whole history.
    /// </summary>
    static readonly List<string> LogLines = new();
    /// <summary>
    /// Left empty in vanilla mode, which is how Set knows to answer that the plug-in is not loaded.
    /// </summary>
    static List<BaseUnityPlugin> _plugins;
    /// <summary>
    /// Synchronized settings are printed by Show only on a client.
    /// </summary>
    static bool _client;

    static int Main(string[] args)
    {
        List<string> options = args.ToList();
        // "--config DIR" is removed together with its value before the mode is read, so the mode
        // stays first and its argument stays at options[1].
        int configIndex = options.IndexOf("--config");
        if (configIndex >= 0)
        {
            // Must be set before Chainloader.Start, because the plug-in base class builds its .cfg
            // path from Paths.ConfigPath in its constructor.
            Paths.ConfigPath = options[configIndex + 1];
            options.RemoveRange(configIndex, 2);
        }
        bool vanilla = options.Remove("--vanilla");
        // With no mode, the world is built but neither a server is started nor a connection made.
        string mode = options.FirstOrDefault() ?? "single";

        _client = mode == "client";
        // Subscribed before the plug-in starts, so messages logged while it wakes are kept too.
        BepInEx.Logging.Logger.LogEvent += (_, e) =>
        {
            if (e.Source.SourceName == BetterStavesPlugin.Name)
                LogLines.Add(e.ToString());
        };
        // Loading the plug-in before World is created means it is already in place when World
        // activates the database object.
        _plugins = vanilla ? new() : Chainloader.Start(typeof(BetterStavesPlugin).Assembly);
        World world = new();
        if (mode == "server")
            Console.WriteLine($"listening on port {world.Net.StartServer(int.Parse(options[1]))}");
        else if (mode == "client")
        {
            // HOST:PORT is split at the colon. The part after it must be a number.
            string[] address = options[1].Split(':');
            world.Net.Connect(address[0], int.Parse(address[1]));
        }

        // Console input is read on a background thread, so the main loop can keep ticking the
        // world while no command arrives. CompleteAdding marks the end of input.
        BlockingCollection<string> input = new();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
                input.Add(line);
            input.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (true)
        {
            // Waits at most 20 ms for a command, then ticks 0.02 s either way. This keeps game
            // time close to wall time between commands.
            if (input.TryTake(out string line, 20))
            {
                // Run returns true in every case, so only "quit" or the end of input ends the
                // loop.
                if (line.Trim() == "quit" || !Run(world, line.Trim()))
                    break;
            }
            else if (input.IsCompleted)
                break;
            EngineLoop.Tick(0.02f);
        }
        // Unity's Object.Destroy takes effect later. DestroyPending carries out the queued
        // destroys for the network object and the plug-ins before the program exits.
        Object.Destroy(world.Net.gameObject);
        foreach (BaseUnityPlugin plugin in _plugins)
            Object.Destroy(plugin);
        EngineLoop.DestroyPending();
        Console.WriteLine("bye");
        return 0;
    }

    static bool Run(World world, string line)
    {
        // A blank line gives no words, so FirstOrDefault is null and the line does nothing.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "set":
                Set(line);
                break;
            case "recipe":
                foreach (Recipe recipe in world.Database.m_recipes.Where(r => r.m_item.name == "StaffLightning"))
                    Console.WriteLine("StaffLightning needs " + string.Join(", ",
                        recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}")));
                break;
            // An unknown staff, or "cast" with no name, fails the guard and falls through to the
            // help text.
            case "cast" when words.Length > 1 && world.Casts.ContainsKey(words[1]):
                world.Cast(words[1], words.Length > 2 ? int.Parse(words[2]) : 1);
                Console.WriteLine("cast " + words[1]);
                break;
            case "wait" when words.Length > 1:
                // The invariant culture makes "0.5" parse the same under any locale. The short
                // sleep between ticks keeps the loop from running flat out.
                for (float left = float.Parse(words[1], CultureInfo.InvariantCulture); left > 0f; left -= FrameTime)
                {
                    EngineLoop.Tick(FrameTime);
                    Thread.Sleep(1);
                }
                Console.WriteLine($"time {Time.time:0.0}");
                break;
            case "show":
                Show(world);
                break;
            case "reload":
                world.Reload();
                Console.WriteLine($"reloaded {world.Trolls().Count} trolls");
                break;
            case "disconnect":
                foreach (ZNetPeer peer in world.Net.GetPeers().ToArray())
                    world.Net.Disconnect(peer);
                break;
            default:
                Console.WriteLine("commands: set [Section] Key = value | recipe | cast STAFF [QUALITY] | wait SECONDS | show | reload | disconnect | quit");
                break;
        }
        return true;
    }

    /// <summary>Changes a setting as the in-game config manager does, from its text form.</summary>
    static void Set(string line)
    {
        // For "set [General] Dundr = false" the groups are General, Dundr and false. The key stops
        // at the first " = ".
        Match match = Regex.Match(line, @"^set \[(.+)\] (.+?) = (.*)$");
        if (!match.Success || _plugins.Count == 0)
        {
            Console.WriteLine(match.Success ? "the plug-in is not loaded" : "usage: set [Section] Key = value");
            return;
        }
        // Only the first loaded plug-in's settings can be changed this way.
        ConfigFile config = _plugins[0].Config;
        try
        {
            // The indexer throws KeyNotFoundException for a setting that was never bound. A value
            // that cannot be parsed is only logged and ignored, so the printed line shows what the
            // setting really holds.
            ConfigEntryBase entry = config[match.Groups[1].Value, match.Groups[2].Value];
            entry.SetSerializedValue(match.Groups[3].Value);
            Console.WriteLine($"{entry.Definition} = {entry.GetSerializedValue()}");
        }
        catch (KeyNotFoundException)
        {
            Console.WriteLine($"no setting [{match.Groups[1].Value}] {match.Groups[2].Value}");
        }
    }

    static void Show(World world)
    {
        // Effects under the player, such as the shield, are left out here because the player's own
        // tree covers them. Effects already destroyed compare equal to null and are skipped.
        foreach (GameObject effect in world.Effects.Where(e => e != null && !e.transform.IsChildOf(world.Player.transform)).Append(world.Player.gameObject))
            foreach (GameObject part in effect.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject))
                Describe(part, effect.transform);
        foreach (Character troll in world.Trolls())
            Console.WriteLine($"troll {troll.name} health {troll.GetHealth():0}/{troll.GetMaxHealth():0}");
        foreach (KeyValuePair<Skills.SkillType, float> skill in world.Player.m_skillRaises)
            Console.WriteLine($"skill {skill.Key} raised {skill.Value:0.0}");
        if (world.Player.m_lastMessage != null)
            Console.WriteLine("message " + world.Player.m_lastMessage);
        // "-" marks an entry whose own value is not being held aside for a server value.
        if (_client)
            foreach (OwnConfigEntryBase entry in ConfigSync.Syncs.SelectMany(s => s.ConfigEntries))
                Console.WriteLine($"setting {entry.BaseConfig.Definition} = {entry.BaseConfig.GetSerializedValue()}" +
                                  $" (local {entry.LocalBaseValue ?? "-"})");
        foreach (string log in LogLines)
            Console.WriteLine("log " + log);
    }

    static void Describe(GameObject part, Transform root)
    {
        List<string> facts = new();
        // Only renderers, camera shakers and audio sources produce facts. A part with none of them
        // prints nothing.
        foreach (Component component in part.GetComponents<Component>())
        {
            if (component is Renderer renderer)
                facts.Add($"{component.GetType().Name} {(renderer.enabled ? "on" : "off")}" +
                          (renderer.sharedMaterial != null ? $" ({renderer.sharedMaterial.name})" : ""));
            else if (component is CamShaker shaker)
                facts.Add(shaker.m_shakeStarted ? "camera shake started" : "camera shake skipped");
            else if (component is AudioSource audio)
                facts.Add($"sound volume {audio.volume:0.00}");
        }
        if (facts.Count == 0)
            return;
        string path = part.name;
        // Walks up to the effect root, prepending each parent's name. A grandchild of the root
        // becomes "root/child/grandchild", and the root itself is shown by its own name.
        for (Transform t = part.transform; t != root && t.parent != null; t = t.parent)
            path = t.parent.name + "/" + path;
        Console.WriteLine($"{path}{(part.activeInHierarchy ? "" : " (inactive)")}: {string.Join(", ", facts)}");
    }
}
