/*
 * Tests the single rules under the features: how effect names are matched, how the Dundr recipe
 * step reports missing data, how the glow material is cached, how a shield finds its caster from
 * network data, and when a troll summon is left alone or kept within the cap. Each test resets the
 * shared Game first, then builds objects by hand or calls the plug-in's helpers directly, so one
 * rule is checked without a whole cast.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterStaves.Tests;

/// <summary>The branches the jobs rest on.</summary>
[Collection("game")]
public sealed class RuleTests
{
    readonly Game _game;

    public RuleTests(Game game)
    {
        _game = game;
        game.Reset();
    }

    [Fact]
    public void NamesMatchExactlyOrWithOneCloneSuffix()
    {
        GameObject parent = new("fx_clusterbombstaff_hit(Clone)");
        GameObject child = new("sound");
        child.transform.SetParent(parent.transform);
        // The parent's name decides: the exact name or one (Clone) suffix matches, a longer name
        // that only shares the start does not.
        Assert.True(EffectChanges.IsFracturing(child.transform));
        parent.name = "fx_clusterbombstaff_hit_old(Clone)";
        Assert.False(EffectChanges.IsFracturing(child.transform));
        parent.name = "fx_clusterbombstaff_hit";
        Assert.True(EffectChanges.IsFracturing(child.transform));

        // Two (Clone) suffixes no longer match, so smoke under that effect stays visible.
        foreach ((string name, bool hidden) in new[] { ("fx_iceshard_hit", true), ("fx_iceshard_hit(Clone)", true), ("fx_iceshard_hit(Clone)(Clone)", false) })
        {
            GameObject effect = new(name);
            GameObject smoke = new("smoke");
            smoke.transform.SetParent(effect.transform);
            Renderer renderer = smoke.AddComponent<ParticleSystemRenderer>();
            EffectChanges.Apply(effect);
            Assert.Equal(!hidden, renderer.enabled);
            Object.Destroy(effect);
        }
        Object.Destroy(parent);
    }

    [Fact]
    public void DundrReportsAMissingGemstoneOrRecipe()
    {
        GameObject holder = new("db");
        holder.SetActive(false);
        // Inactive so the new ObjectDB does not wake and run the recipe step itself; it starts
        // with no items.
        ObjectDB db = holder.AddComponent<ObjectDB>();
        // This recipe has no resources, so even once the blue gemstone exists the red requirement
        // is missing.
        db.m_recipes.Add(new Recipe { m_item = _game.World.Database.GetItemPrefab("GemstoneRed").GetComponent<ItemDrop>() });
        RecipeChanges.Apply(db);
        // Single shows the missing gemstone stops the step with one message, before any recipe is
        // looked at.
        Assert.Equal("Cannot update Dundr: GemstoneBlue was not found in ObjectDB.", _game.Log.Single());

        db.m_items.Add(_game.World.Database.GetItemPrefab("GemstoneBlue"));
        RecipeChanges.Apply(db);
        Assert.Equal("Dundr recipe or its red gemstone requirement was not found.", _game.Log.Last());
    }

    [Fact]
    public void GlowMaterialIsClonedAgainWhenTheBowMaterialChanges()
    {
        Material glow = EffectChanges.FindGlowMaterial();
        // A second call gives the cached instance while the bow's material is unchanged.
        Assert.Same(glow, EffectChanges.FindGlowMaterial());
        Assert.Equal(0f, glow.m_values["_SoftParticlesEnabled"]);
        Texture2D texture = glow.GetTexture("_MainTex");
        // The texture is transparent at the corner and nearly opaque at (31,31).
        Assert.Equal(0f, texture.GetPixel(0, 0).a);
        Assert.True(texture.GetPixel(31, 31).a > 0.9f);

        ParticleSystemRenderer renderer = _game.World.Database.GetItemPrefab("BowDraugrFang")
            .transform.Find("attach/DraugrFangBow/Particle System").GetComponent<ParticleSystemRenderer>();
        // Swapping the source material for a copy must make the next call clone again, while the
        // generated texture is reused.
        renderer.sharedMaterial = new Material(renderer.sharedMaterial);
        Material again = EffectChanges.FindGlowMaterial();
        Assert.NotSame(glow, again);
        Assert.Same(texture, again.GetTexture("_MainTex"));
    }

    [Fact]
    public void ShieldFindsItsCharacterFromNetworkData()
    {
        // Created by the network, with no parent, as another player's shield arrives.
        GameObject shield = _game.World.Casts["StaffShield"].Create(Vector3.zero, Quaternion.identity).Single();
        _game.World.Effects.Add(shield);
        Assert.NotNull(shield.GetComponent<ShieldPresentation>());
        // With no parent and no owner data the shield has no character.
        Assert.Null(EffectChanges.FindShieldCharacter(shield));

        ZDO zdo = shield.GetComponent<ZNetView>().GetZDO();
        ZDOID owner = _game.World.Player.GetComponent<ZNetView>().GetZDO().m_uid;
        // The owner's user id and object id written into the shield's ZDO let it be matched to the
        // player's view.
        zdo.Set(ZDOVars.s_ownerZDOUserId, owner.UserID);
        zdo.Set(ZDOVars.s_ownerZDOId, (long)owner.ID);
        Assert.Same(_game.World.Player, EffectChanges.FindShieldCharacter(shield));
        Game.Frames(2f);
        // Two seconds of frames let the shield add the default Glow aura to the found character's
        // body.
        Assert.NotNull(_game.World.Player.transform.Find("body/BetterStaves_BodyAura"));
    }

    [Fact]
    public void TrollOwnedByAnotherPeerIsLeftAlone()
    {
        _game.World.Cast("StaffRedTroll", 3);
        // With m_initZDO owned by peer 7, the troll is not owned here: health stays 1000, no skill
        // is raised and one message is logged.
        ZNetView.m_initZDO = new ZDO { m_uid = new ZDOID(7L, 1U), m_owner = 7L };
        Game.Frames(0.5f);
        Character troll = _game.World.Trolls().Single();
        Assert.Equal(1000f, troll.GetMaxHealth());
        Assert.Empty(_game.World.Player.m_skillRaises);
        Assert.Equal("Cannot initialize Trollstav summon: its network view is not owned or valid.", _game.Log.Single());
    }

    [Fact]
    public void TrollstavCastDoesNotCountItsOwnTrollAgainstTheCap()
    {
        GameObject spawn = _game.World.Casts["StaffRedTroll"].Create(Vector3.zero, Quaternion.identity).Single();
        _game.World.Effects.Add(spawn);
        SpawnAbility ability = spawn.GetComponent<SpawnAbility>();
        // Draining the wrapped coroutine by hand runs the summon inside the cast, since the troll
        // appears between its yields.
        IEnumerator cast = TrollstavChanges.TrackSpawn(ability, SummonThenWait(_game.World.TrollPrefab), _game.World.Player, 1);
        while (cast.MoveNext()) { }
        // The troll made by this very cast must not trip the cap, so no message appears, and a
        // last argument of 1 gives 600 max health.
        Assert.Null(_game.World.Player.m_lastMessage);
        Assert.Equal(600f, _game.World.Trolls().Single().GetMaxHealth());
    }

    /// <summary>
    /// Yields once before spawning and once after, so the troll appears mid-cast, neither at its
    /// start nor after its end.
    /// </summary>
    static IEnumerator SummonThenWait(GameObject prefab)
    {
        yield return null;
        Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        yield return null;
    }
}
