/*
 * Exercises each feature of the plug-in end to end against the shared Game: the Dundr recipe swap,
 * the frost, fracturing and protection effect changes, the Trollstav summon cap and the
 * server-synchronized settings. Each test instance resets the game in its constructor, so every
 * test begins with all features on and Glow as the protection style. Casts go through World and
 * time passes through Game.Frames, so patched Awake and Start code runs as in play. Network tests
 * start the example host as separate processes and connect to them locally.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterStaves.Tests;

/// <summary>One test a job, through the plug-in as the loader and the game start it.</summary>
[Collection("game")]
public sealed class JobTests
{
    readonly Game _game;

    public JobTests(Game game)
    {
        _game = game;
        // xUnit makes a new instance for each test, so this Reset runs before every test in the
        // class.
        game.Reset();
    }

    /// <summary>
    /// Single throws when the lightning staff has no recipe or several, or its recipe has other
    /// than one requirement, so any of these fails the test.
    /// </summary>
    static string Recipe(ObjectDB db) =>
        db.m_recipes.Single(r => r.m_item.name == "StaffLightning").m_resources.Single().m_resItem.name;

    /// <summary>
    /// True only when a Harmony patch on the method is registered under the plug-in's GUID; a
    /// method with no patches gives null info and so false.
    /// </summary>
    static bool Patched(MethodBase method) =>
        Harmony.GetPatchInfo(method)?.Owners.Contains(BetterStavesPlugin.Guid) == true;

    [Fact]
    public void PluginStartsWithEverySettingSynchronizedAndPatchesApplied()
    {
        ConfigSync sync = ConfigSync.Syncs.Single();
        Assert.Equal(BetterStavesPlugin.Guid, sync.Name);
        // Sections come in the order the settings were bound; Staff of Protection appears twice
        // because the switch and the visual style are separate entries.
        Assert.Equal(new[] { "Dundr", "Staff of Frost", "Staff of Fracturing", "Staff of Protection", "Trollstav", "Staff of Protection" },
            sync.ConfigEntries.Select(e => e.BaseConfig.Definition.Section));
        Assert.All(sync.ConfigEntries, e => Assert.True(e.SynchronizedConfig));
        Assert.Same(BetterStavesPlugin.ProtectionStyle, sync.ConfigEntries.Last().BaseConfig);
        Assert.True(Patched(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake))));
        Assert.True(Patched(AccessTools.Method(typeof(ZNet), "RPC_PeerInfo")));
    }

    [Fact]
    public void DundrSwapsTheRedGemstoneAtAwakeAndCopyAndBackWhenOff()
    {
        ObjectDB db = _game.World.Database;
        Assert.Equal("GemstoneBlue", Recipe(db));
        // Turning the setting off reverts the recipe at once, with no new Awake.
        BetterStavesPlugin.Dundr.Value = false;
        Assert.Equal("GemstoneRed", Recipe(db));

        BetterStavesPlugin.Dundr.Value = true;
        GameObject holder = new("other");
        // Kept inactive so adding the ObjectDB does not wake it, leaving CopyOtherDB as the only
        // step that could swap the gemstone.
        holder.SetActive(false);
        ObjectDB other = holder.AddComponent<ObjectDB>();
        other.m_items = db.m_items;
        other.m_recipes.Add(new Recipe
        {
            m_item = db.GetItemPrefab("StaffLightning").GetComponent<ItemDrop>(),
            m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab("GemstoneRed").GetComponent<ItemDrop>() } }
        });
        // The copied recipe asks for the red gemstone, so blue here shows the swap also runs after
        // CopyOtherDB.
        db.CopyOtherDB(other);
        Assert.Equal("GemstoneBlue", Recipe(db));
    }

    [Fact]
    public void FrostHidesIceShardSmokeOnlyWhileOn()
    {
        foreach (GameObject effect in _game.World.Cast("StaffIceShards"))
        {
            // Frost keeps the shard's own particles drawn and hides only the renderers under its
            // smoke child.
            Assert.True(effect.GetComponent<ParticleSystemRenderer>().enabled);
            Assert.All(effect.transform.Find("smoke").GetComponentsInChildren<ParticleSystemRenderer>(true), r => Assert.False(r.enabled));
        }
        BetterStavesPlugin.Frost.Value = false;
        foreach (GameObject effect in _game.World.Cast("StaffIceShards"))
            Assert.All(effect.GetComponentsInChildren<ParticleSystemRenderer>(true), r => Assert.True(r.enabled));
    }

    [Fact]
    public void FracturingSkipsShakeAndQuietsSoundOnlyForClusterBombImpacts()
    {
        GameObject hit = _game.World.Cast("StaffClusterbombs").Single();
        // A name that only begins like the cluster bomb hit must keep both effects; its components
        // are added while inactive so all exist before activation wakes them.
        GameObject other = new("fx_clusterbombstaff_hit_old(Clone)");
        other.SetActive(false);
        other.AddComponent<CamShaker>();
        other.AddComponent<AudioSource>();
        other.AddComponent<ZSFX>();
        other.SetActive(true);
        // Gives Start time to run on both objects before their results are read.
        Game.Frames(0.3f);
        Assert.False(hit.GetComponent<CamShaker>().m_shakeStarted);
        // The reduced volume is 0.25 for the real hit, while the lookalike keeps 1.
        Assert.Equal(0.25f, hit.GetComponent<AudioSource>().volume);
        Assert.True(other.GetComponent<CamShaker>().m_shakeStarted);
        Assert.Equal(1f, other.GetComponent<AudioSource>().volume);
        Object.Destroy(other);

        BetterStavesPlugin.Fracturing.Value = false;
        hit = _game.World.Cast("StaffClusterbombs").Single();
        Game.Frames(0.3f);
        Assert.True(hit.GetComponent<CamShaker>().m_shakeStarted);
        Assert.Equal(1f, hit.GetComponent<AudioSource>().volume);
    }

    [Fact]
    public void ProtectionReplacesTheShieldLookPerStyleAndRestoresIt()
    {
        GameObject shield = _game.World.Cast("StaffShield").Single();
        Renderer sphere = shield.transform.Find("Sphere").GetComponent<Renderer>();
        Renderer sparkles = shield.transform.Find("Sparkles").GetComponent<Renderer>();
        Transform body = _game.World.Player.transform.Find("body");

        // Two seconds let the glow be built on the caster's body before its material is checked.
        Game.Frames(2f);
        Assert.Equal("BetterStaves_Glow", body.Find("BetterStaves_BodyAura").GetComponent<Renderer>().sharedMaterial.name);
        Assert.False(sphere.enabled || sparkles.enabled);

        BetterStavesPlugin.ProtectionStyle.Value = "Wisp";
        Game.Frames(1f);
        // Wisp builds an orb under the shield and removes the body aura left by Glow.
        Assert.True(shield.transform.Find("BetterStaves_Wisp/BetterStaves_WispOrb").gameObject.activeSelf);
        Assert.Null(body.Find("BetterStaves_BodyAura"));
        Assert.False(sphere.enabled || sparkles.enabled);

        BetterStavesPlugin.ProtectionStyle.Value = "Potion";
        Game.Frames(0.3f);
        Assert.NotNull(shield.transform.Find("heal_particles(Clone)"));
        Assert.NotNull(shield.transform.Find("heal_sparks(Clone)"));
        // Potion copies heal particles and sparks onto the shield but no flare.
        Assert.Null(shield.transform.Find("flare(Clone)"));
        Assert.False(sphere.enabled || sparkles.enabled);

        BetterStavesPlugin.ProtectionStyle.Value = "Matte";
        Game.Frames(0.3f);
        Assert.Null(shield.transform.Find("heal_particles(Clone)"));
        // Matte shows the bubble again with its own material while the sparkles stay hidden.
        Assert.Equal("BetterStaves_MatteBubble", sphere.sharedMaterial.name);
        Assert.True(sphere.enabled);
        Assert.False(sparkles.enabled);

        BetterStavesPlugin.Protection.Value = false;
        Game.Frames(0.3f);
        // With Protection off the original material and both renderers return, and only the
        // shield's own two children remain, so every added object was removed.
        Assert.Equal("shield_bubble", sphere.sharedMaterial.name);
        Assert.True(sphere.enabled && sparkles.enabled);
        Assert.Equal(new[] { "Sphere", "Sparkles" }, shield.transform.Cast<Transform>().Select(t => t.name));

        BetterStavesPlugin.Protection.Value = true;
        // _typedValue is written directly instead of Value, so a style outside the accepted names
        // reaches the plug-in.
        BetterStavesPlugin.ProtectionStyle._typedValue = "Blue";
        Game.Frames(2f);
        // One matching log line over two seconds of frames means the unknown style is reported
        // once, not every frame, and the original look is kept.
        Assert.Single(_game.Log, line => line.Contains("Unknown Protection visual style 'Blue'"));
        Assert.True(sphere.enabled && sparkles.enabled);
        // Put back directly so later tests start from Glow.
        BetterStavesPlugin.ProtectionStyle._typedValue = "Glow";
    }

    [Fact]
    public void TrollstavAllowsOneTrollWithQualityHealthKeptAfterReload()
    {
        // The first cast brings one troll with 1200 max and current health and raises Blood Magic
        // by 1.5 for the caster.
        _game.World.Cast("StaffRedTroll", 2);
        Game.Frames(0.5f);
        Character troll = _game.World.Trolls().Single();
        Assert.Equal(1200f, troll.GetMaxHealth());
        Assert.Equal(1200f, troll.GetHealth());
        Assert.Equal(1.5f, _game.World.Player.m_skillRaises[Skills.SkillType.BloodMagic]);

        // A second cast while the troll lives must add none and show the max-summons message.
        _game.World.Cast("StaffRedTroll", 2);
        Game.Frames(0.5f);
        Assert.Single(_game.World.Trolls());
        Assert.Equal("$hud_maxsummonsreached", _game.World.Player.m_lastMessage);

        // The raised max health must survive loading the world again.
        _game.World.Reload();
        Assert.Equal(1200f, _game.World.Trolls().Single().GetMaxHealth());
    }

    [Fact]
    public void ClientTakesServerValuesKeepsThemWhileLockedAndGetsItsOwnBack()
    {
        using ExampleProcess server = new("server", "0");
        int port = server.Port;
        server.Send("set [Staff of Protection] Visual Style = Wisp");
        // Waiting for the echo makes the client connect only once the server holds Wisp.
        server.WaitFor("Visual Style = Wisp");
        ZNet net = _game.World.Net;
        net.Connect("127.0.0.1", port);
        Game.Until(() => BetterStavesPlugin.ProtectionStyle.Value == "Wisp");

        // While connected the server's value wins: the local write is not shown, but it is kept
        // for after the disconnect.
        BetterStavesPlugin.ProtectionStyle.Value = "Matte";
        Assert.Equal("Wisp", BetterStavesPlugin.ProtectionStyle.Value);
        // A server change also drives the recipe swap, so Dundr off on the server brings back the
        // red gemstone here.
        server.Send("set [Dundr] Enabled = false");
        Game.Until(() => !BetterStavesPlugin.Dundr.Value);
        Assert.Equal("GemstoneRed", Recipe(_game.World.Database));

        // Disconnecting hands back the local values: Matte written while locked, Dundr on, and the
        // blue gemstone recipe.
        net.Disconnect(net.GetPeers().Single());
        Assert.Equal("Matte", BetterStavesPlugin.ProtectionStyle.Value);
        Assert.True(BetterStavesPlugin.Dundr.Value);
        Assert.Equal("GemstoneBlue", Recipe(_game.World.Database));
    }

    [Fact]
    public void PeersBelowTheRequiredVersionOrWithoutTheModAreRefused()
    {
        ZNet net = _game.World.Net;
        using (ExampleProcess server = new("server", "0"))
        {
            int port = server.Port;
            ConfigSync sync = ConfigSync.Syncs.Single();
            // A lowered client version makes the server refuse; finally restores the real version
            // even on a timeout, as later tests share this sync object.
            sync.CurrentVersion = "0.9.0";
            try
            {
                net.Connect("127.0.0.1", port);
                // Waiting for both an error and no peers makes the refusal complete before its
                // message is checked.
                Game.Until(() => net.m_connectionError != null && net.GetPeers().Count == 0);
            }
            finally
            {
                sync.CurrentVersion = BetterStavesPlugin.Version;
            }
            Assert.Equal("BetterStaves 1.0.0 or newer is required, but the client has 0.9.0.", net.m_connectionError);
            // Cleared so the next connection is judged on its own.
            net.m_connectionError = null;

            using ExampleProcess vanilla = new("client", "127.0.0.1:" + port, "--vanilla");
            vanilla.WaitFor("Connection refused: BetterStaves is required, but the client does not have it.");
        }

        using ExampleProcess vanillaServer = new("server", "0", "--vanilla");
        net.Connect("127.0.0.1", vanillaServer.Port);
        Game.Until(() => net.GetPeers().Count == 0);
    }

    [Fact]
    public void UnloadingThePluginRemovesItsPatches()
    {
        // After the plug-in is destroyed and the deferred destroy flushed, its CamShaker patch
        // must be gone and cluster bomb hits must shake again.
        Object.Destroy(_game.Plugin);
        EngineLoop.DestroyPending();
        try
        {
            Assert.False(Patched(AccessTools.Method(typeof(CamShaker), nameof(CamShaker.Start))));
            GameObject hit = _game.World.Cast("StaffClusterbombs").Single();
            Game.Frames(0.2f);
            Assert.True(hit.GetComponent<CamShaker>().m_shakeStarted);
        }
        finally
        {
            // Restarts the plug-in whatever the result, since every later test needs it loaded.
            _game.Start();
        }
    }
}
