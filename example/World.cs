/*
 * The game's part of the example: the item database, effect prefabs, network scene and local player
 * that the plug-in looks up, built as the game ships them, and the casts that create each staff's
 * effects through the game's own EffectList and SpawnAbility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterStaves.Example;

internal sealed class World
{
    /// <summary>Inactive holder for prefabs, so they never wake, as the game keeps its assets.</summary>
    readonly Transform _prefabs = new GameObject("Prefabs").transform;
    internal readonly ObjectDB Database;
    internal readonly ZNetScene Scene;
    internal readonly ZNet Net;
    internal readonly Player Player;
    internal readonly GameObject TrollPrefab;
    internal readonly Dictionary<string, EffectList> Casts = new();
    /// <summary>Effect roots created by casts, in order.</summary>
    internal readonly List<GameObject> Effects = new();

    internal World()
    {
        _prefabs.gameObject.SetActive(false);
        Shader particleShader = new("Particles/Standard Unlit", "_MainTex", "_Color", "_SoftParticlesEnabled");

        GameObject gemstoneRed = Item("GemstoneRed");
        Item("GemstoneBlue");
        GameObject staffLightning = Item("StaffLightning");
        GameObject bow = Item("BowDraugrFang");
        Child(Child(Child(bow, "attach"), "DraugrFangBow"), "Particle System", typeof(ParticleSystem))
            .GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(particleShader) { name = "bow_glow" };
        GameObject potion = Prefab("vfx_Potion_health_medium");
        Child(potion, "heal_particles", typeof(ParticleSystem));
        Child(potion, "heal_sparks", typeof(ParticleSystem));
        Child(potion, "flare", typeof(ParticleSystem));
        Item("MeadHealthMedium").GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect =
            new StatusEffect { name = "Potion_health_medium", m_startEffects = List(potion) };
        Item("StaffRedTroll");

        GameObject dbObject = new("_GameMain");
        dbObject.SetActive(false);
        Database = dbObject.AddComponent<ObjectDB>();
        Database.m_items.AddRange(_prefabs.Cast<Transform>().Where(t => t.GetComponent<ItemDrop>() != null).Select(t => t.gameObject));
        Database.m_recipes.Add(new Recipe
        {
            name = "Recipe_StaffLightning",
            m_item = staffLightning.GetComponent<ItemDrop>(),
            m_resources = new[] { new Piece.Requirement { m_resItem = gemstoneRed.GetComponent<ItemDrop>() } }
        });
        // The game wakes its database once the items are in place.
        dbObject.SetActive(true);

        GameObject network = new("_NetScene");
        Scene = network.AddComponent<ZNetScene>();
        Net = network.AddComponent<ZNet>();

        Casts["StaffIceShards"] = List(Smoky("fx_iceshard_launch"), Smoky("fx_iceshard_hit"));
        GameObject clusterHit = Prefab("fx_clusterbombstaff_hit", typeof(ParticleSystem), typeof(CamShaker), typeof(AudioSource), typeof(ZSFX));
        Casts["StaffClusterbombs"] = List(clusterHit);
        GameObject shield = Prefab("vfx_StaffShield", typeof(ZNetView));
        Child(shield, "Sphere", typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial =
            new Material(new Shader("Custom/Distortion", "_Color")) { name = "shield_bubble" };
        Child(shield, "Sparkles", typeof(ParticleSystem));
        Casts["StaffShield"] = List(shield);
        TrollPrefab = Prefab("Troll_Summoned", typeof(ZNetView), typeof(Character), typeof(CapsuleCollider));
        TrollPrefab.GetComponent<Character>().m_health = 1000f;
        GameObject spawn = Prefab("staff_redtroll_spawn", typeof(SpawnAbility));
        spawn.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { TrollPrefab };
        Casts["StaffRedTroll"] = List(spawn);

        GameObject player = new("Player");
        player.AddComponent<ZNetView>();
        player.AddComponent<CapsuleCollider>();
        Player = player.AddComponent<Player>();
        Player.m_localPlayer = Player;
        Child(player, "body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh();
    }

    /// <summary>
    /// Creates the staff's effects as the game does when the player casts it: the shield under the
    /// player with its owner in its network data, the troll staff's spawn ability set up with the
    /// staff of that quality.
    /// </summary>
    internal GameObject[] Cast(string staff, int quality = 1)
    {
        Vector3 position = Player.transform.position;
        if (staff == "StaffShield")
        {
            GameObject[] shields = Casts[staff].Create(position, Quaternion.identity, Player.transform);
            ZDOID owner = Player.GetComponent<ZNetView>().GetZDO().m_uid;
            foreach (GameObject shield in shields)
            {
                shield.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_ownerZDOUserId, owner.UserID);
                shield.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_ownerZDOId, (long)owner.ID);
            }
            Effects.AddRange(shields);
            return shields;
        }
        GameObject[] created = Casts[staff].Create(position, Quaternion.identity);
        Effects.AddRange(created);
        if (staff == "StaffRedTroll")
        {
            GameObject staffPrefab = Database.GetItemPrefab(staff);
            ItemDrop.ItemData item = new()
            {
                m_shared = staffPrefab.GetComponent<ItemDrop>().m_itemData.m_shared,
                m_dropPrefab = staffPrefab,
                m_quality = quality
            };
            foreach (GameObject ability in created)
                ability.GetComponent<SpawnAbility>().Setup(Player, item);
        }
        return created;
    }

    internal List<Character> Trolls() =>
        Character.GetAllCharacters().Where(c => c != null && c.name == TrollPrefab.name + "(Clone)").ToList();

    /// <summary>Destroys the trolls and creates them again from their network data, as an area reload does.</summary>
    internal void Reload()
    {
        List<ZDO> stored = Trolls().Select(t => t.GetComponent<ZNetView>().GetZDO()).ToList();
        foreach (Character troll in Trolls())
            Object.Destroy(troll.gameObject);
        EngineLoop.DestroyPending();
        foreach (ZDO zdo in stored)
            Scene.CreateObject(zdo, TrollPrefab);
    }

    GameObject Prefab(string name, params Type[] components) => Child(_prefabs.gameObject, name, components);

    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent.transform, false);
        foreach (Type type in components)
            child.AddComponent(type);
        return child;
    }

    GameObject Item(string name)
    {
        GameObject item = Prefab(name, typeof(ItemDrop));
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        data.m_dropPrefab = item;
        return item;
    }

    /// <summary>An ice-shard effect: its own particles and a smoke child with particle renderers.</summary>
    GameObject Smoky(string name)
    {
        GameObject effect = Prefab(name, typeof(ParticleSystem));
        Child(Child(effect, "smoke", typeof(ParticleSystem)), "smoke_puffs", typeof(ParticleSystem));
        return effect;
    }

    static EffectList List(params GameObject[] prefabs) =>
        new() { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };
}
