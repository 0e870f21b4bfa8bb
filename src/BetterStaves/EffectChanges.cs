/*
 * Hooks effect spawning so each object created by an effect list, and each object that gets a
 * network view, passes through EffectChanges.Apply. Apply attaches a ShieldPresentation to shield
 * bubble roots, and hides ice-shard smoke when the Frost option is on. Camera shakers named after
 * a cluster-bomb impact, or sitting under one, are skipped before Start. Matching sounds have
 * their volume scaled after Play and after each CustomUpdate. A glow material is cloned from a
 * bow's particle material, given a generated radial texture and cached in static fields for the
 * shield styles. ShieldPresentation polls every frame, swapping the shield's own renderers for the
 * configured style and undoing this when the option or style changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;
using BepInEx;
using HarmonyLib;


namespace BetterStaves;

/// <summary>
/// Runs after the list has created its instances; baseParent is passed on so Apply can find the
/// Character above it for shield effects.
/// </summary>
[HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
static class EffectListCreatePatch
{
    static void Postfix(GameObject[] __result, Transform baseParent)
    {
        foreach (GameObject result in __result)
        {
            EffectChanges.Apply(result, baseParent);
        }
    }
}

/// <summary>
/// Catches objects that come with a network view, where no parent is known, so a shield's character
/// must be found later from its network data by FindShieldCharacter.
/// </summary>
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
static class NetworkEffectPatch
{
    static void Postfix(ZNetView __instance)
    {
        EffectChanges.Apply(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(CamShaker), "Start")]
static class FracturingShakePatch
{
    /// <summary>
    /// Returning false skips the original Start, so a shaker under a cluster-bomb impact name never
    /// runs; with Fracturing off every shaker starts normally.
    /// </summary>
    static bool Prefix(CamShaker __instance) =>
        !BetterStavesPlugin.Fracturing.Value || !EffectChanges.IsFracturing(__instance);
}

static class FracturingSound
{
    /// <summary>
    /// Scales whatever volume the source has at that moment, and only while it is playing; it is
    /// called both after Play and after every CustomUpdate.
    /// </summary>
    internal static void ReduceVolume(ZSFX sound)
    {
        if (!BetterStavesPlugin.Fracturing.Value || !EffectChanges.IsFracturing(sound))
            return;
        AudioSource audio = sound.GetComponent<AudioSource>();
        if (audio != null && audio.isPlaying)
            audio.volume *= 0.25f;
    }
}

[HarmonyPatch(typeof(ZSFX), "Play")]
static class FracturingSoundPlayPatch
{
    static void Postfix(ZSFX __instance) => FracturingSound.ReduceVolume(__instance);
}

[HarmonyPatch(typeof(ZSFX), "CustomUpdate")]
static class FracturingSoundUpdatePatch
{
    static void Postfix(ZSFX __instance) => FracturingSound.ReduceVolume(__instance);
}

/// <summary>
/// Static helpers shared by the patches and the shield visuals, plus the cached glow material and
/// texture.
/// </summary>
static class EffectChanges
{
    static Texture2D _glowTexture;
    static Material _glowMaterial;
    /// <summary>
    /// Remembers which source material _glowMaterial was cloned from, so a different source
    /// triggers a fresh clone.
    /// </summary>
    static Material _glowSource;
    /// <summary>
    /// Names counted as cluster-bomb impacts, matched against an object and each of its ancestors
    /// by IsNamed.
    /// </summary>
    static readonly string[] FracturingEffects =
    {
        "fx_clusterbombstaff_hit", "fx_clusterbombstaff_splinter_hit",
        "sfx_staff_grenade_impact_big", "sfx_staff_grenade_impact_small"
    };

    /// <summary>
    /// Walks from the component's transform up through every parent, and succeeds if the name at
    /// any level matches one of the expected names.
    /// </summary>
    internal static bool IsNamed(Component component, params string[] names)
    {
        for (Transform current = component.transform; current != null; current = current.parent)
        {
            string name = current.gameObject.name;
            foreach (string expected in names)
            {
                // A name matches exactly or as the name plus the seven-character "(Clone)" suffix:
                // "fx_clusterbombstaff_hit(Clone)" is 30 = 23 + 7 and matches, while
                // "fx_clusterbombstaff_hit_old(Clone)" has the right start and end but fails the
                // length test.
                if (name == expected || name.Length == expected.Length + 7 &&
                    name.StartsWith(expected, StringComparison.Ordinal) &&
                    name.EndsWith("(Clone)", StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }

    internal static bool IsFracturing(Component component) =>
        IsNamed(component, FracturingEffects);

    /// <summary>
    /// Follows the bow prefab down to its particle renderer. If any link is missing it returns the
    /// earlier copy, which is null until one lookup has succeeded.
    /// </summary>
    internal static Material FindGlowMaterial()
    {
        ObjectDB database = ObjectDB.instance;
        GameObject bow = database != null ? database.GetItemPrefab("BowDraugrFang") : null;
        Transform particle = bow != null ? bow.transform.Find("attach/DraugrFangBow/Particle System") : null;
        ParticleSystemRenderer renderer = particle != null ? particle.GetComponent<ParticleSystemRenderer>() : null;
        Material source = renderer != null ? renderer.sharedMaterial : null;
        if (source == null)
            return _glowMaterial;

        // A copy is made on the first success, or when the bow now holds a different material
        // object than the one last cloned.
        if (_glowMaterial == null || _glowSource != source)
        {
            _glowSource = source;
            _glowMaterial = new Material(source)
            {
                name = "BetterStaves_Glow"
            };
            // Soft particles are switched off through the property, when present, and through the
            // keyword, covering shaders that use either form.
            if (_glowMaterial.HasProperty("_SoftParticlesEnabled"))
                _glowMaterial.SetFloat("_SoftParticlesEnabled", 0f);
            _glowMaterial.DisableKeyword("_SOFTPARTICLES_ON");
            // The radial texture is set only when the shader has a main texture slot.
            if (_glowMaterial.HasProperty("_MainTex"))
                _glowMaterial.SetTexture("_MainTex", GlowTexture());
        }
        return _glowMaterial;
    }

    /// <summary>
    /// Built once and cached. The result is a 64×64 white texture whose alpha falls with the square
    /// of the distance from the centre (31.5, 31.5), divided by 32 and clamped. Pixel (31, 31) is
    /// about 0.71 away, giving distance 0.022 and alpha about 0.96. Corner (0, 0) is about 44.5
    /// away, clamps to 1 and gets alpha 0.
    /// </summary>
    static Texture2D GlowTexture()
    {
        if (_glowTexture != null)
            return _glowTexture;

        const int size = 64;
        // HideAndDontSave keeps the texture out of the hierarchy and stops it being unloaded as
        // unused, so the cached reference stays valid.
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = "BetterStaves_Glow",
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float distance = Mathf.Clamp01(Vector2.Distance(
                    new(x, y), new(size * 0.5f - 0.5f, size * 0.5f - 0.5f))
                    / (size * 0.5f));
                float alpha = Mathf.Pow(1f - distance, 2f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        // Uploads the SetPixel writes; until this call the texture keeps its initial contents on
        // the GPU.
        texture.Apply();
        return _glowTexture = texture;
    }

    /// <summary>
    /// Unlike IsNamed, this checks only the object itself, not its parents, and accepts the exact
    /// name or the name followed directly by "(Clone)".
    /// </summary>
    static bool IsEffectRoot(Component component, params string[] names)
    {
        string name = component.gameObject.name;
        foreach (string expected in names)
            if (name == expected || name == expected + "(Clone)")
                return true;
        return false;
    }

    /// <summary>
    /// Reads the owner's user id and object id from the shield's network data and looks up that
    /// live instance. It returns null when the view is missing or invalid, the network scene is
    /// absent, either id is zero, or no local instance exists.
    /// </summary>
    internal static Character FindShieldCharacter(GameObject shield)
    {
        ZNetView networkShield = shield.GetComponent<ZNetView>();
        if (networkShield == null || !networkShield.IsValid() || ZNetScene.instance == null)
            return null;
        ZDO shieldZdo = networkShield.GetZDO();
        long ownerUserId = shieldZdo.GetLong(ZDOVars.s_ownerZDOUserId, 0L);
        // The object id is stored as a long, but a ZDOID takes a uint, so it is cast down.
        uint ownerId = (uint)shieldZdo.GetLong(ZDOVars.s_ownerZDOId, 0L);
        if (ownerUserId == 0L || ownerId == 0U)
            return null;
        GameObject character = ZNetScene.instance.FindInstance(new ZDOID(ownerUserId, ownerId));
        return character != null ? character.GetComponent<Character>() : null;
    }

    internal static void Apply(GameObject effect, Transform parent = null)
    {
        if (effect == null)
            return;

        // The component is reused if already present, so a shield reached through both hooks still
        // gets only one ShieldPresentation.
        if (IsEffectRoot(effect.transform, "vfx_StaffShield"))
        {
            ShieldPresentation presentation = effect.GetComponent<ShieldPresentation>();
            if (presentation == null)
                presentation = effect.AddComponent<ShieldPresentation>();
            // Only the effect-list path supplies a parent; shields reached through the network
            // hook leave the character unset, and WispOrbit later finds it by itself.
            if (parent != null)
                presentation.SetCharacter(parent.GetComponentInParent<Character>());
        }
        else if (BetterStavesPlugin.Frost.Value && IsEffectRoot(effect.transform,
            "fx_iceshard_launch", "fx_iceshard_hit"))
        {
            // Only a direct child named smoke is searched. Its renderers, including inactive ones,
            // are disabled, so the particles still simulate but draw nothing. This runs once at
            // creation, so toggling Frost affects only later effects.
            Transform smoke = effect.transform.Find("smoke");
            if (smoke != null)
            {
                foreach (ParticleSystemRenderer renderer in smoke.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    renderer.enabled = false;
            }
        }
    }
}

/// <summary>
/// Per-shield controller. While inactive it tries to build the chosen style at most once per
/// second. On success it records every renderer under the shield with its original enabled flag, so
/// RestoreShield can put them back.
/// </summary>
sealed class ShieldPresentation : MonoBehaviour
{
    /// <summary>
    /// Filled only on activation and cleared by RestoreShield, so it is empty whenever a new build
    /// records renderers.
    /// </summary>
    readonly Dictionary<Renderer, bool> _renderers = new();
    readonly List<GameObject> _visuals = new();
    Character _character;
    BodyGlow _bodyGlow;
    WispOrbit _wisp;
    Renderer _matteRenderer;
    Material[] _originalMaterials;
    Material _matteMaterial;
    bool _active;
    /// <summary>
    /// The style the current state was built for; null makes the next enabled frame treat the style
    /// as newly selected.
    /// </summary>
    string _selectedStyle;
    bool _warningLogged;
    float _nextAttempt;
    /// <summary>
    /// Warnings wait until this time, ten seconds after creation or after a reset, so failures in
    /// the first attempts stay silent.
    /// </summary>
    float _warningTime;

    void Awake() => _warningTime = Time.time + 10f;

    /// <summary>
    /// Null is ignored, so a known character is kept; a new one is passed on to any existing glow
    /// or wisp.
    /// </summary>
    internal void SetCharacter(Character character)
    {
        if (character == null)
            return;
        _character = character;
        if (_bodyGlow != null)
            _bodyGlow.SetCharacter(character);
        if (_wisp != null)
            _wisp.SetCharacter(character);
    }

    void Update()
    {
        // Turning the option off restores the shield and resets the style and warning state, so
        // re-enabling starts a fresh build with a new ten-second grace period.
        if (!BetterStavesPlugin.Protection.Value)
        {
            if (_active)
                RestoreShield();
            _warningTime = Time.time + 10f;
            _warningLogged = false;
            _selectedStyle = null;
            return;
        }

        string style = BetterStavesPlugin.ProtectionStyle.Value;
        // A style change tears down the current visuals and clears _nextAttempt, so the new style
        // is tried on this same frame.
        if (_selectedStyle != style)
        {
            if (_active)
                RestoreShield();
            _selectedStyle = style;
            _warningLogged = false;
            _warningTime = Time.time + 10f;
            _nextAttempt = 0f;
        }
        // Any other value logs one error per selection and leaves the shield untouched.
        if (style != "Glow" && style != "Potion" && style != "Wisp" && style != "Matte")
        {
            if (!_warningLogged)
            {
                BetterStavesPlugin.Log.LogError($"Unknown Protection visual style '{style}'; retaining the original shield.");
                _warningLogged = true;
            }
            return;
        }

        // Once active, the original renderers stay hidden only while the glow has auras or the
        // wisp orb is visible. Otherwise each returns to its recorded state, so the original
        // bubble shows until the replacement can draw. Matte and Potion keep the state set at
        // activation.
        if (_active)
        {
            if (_bodyGlow != null || _wisp != null)
            {
                bool visualsReady = _bodyGlow != null
                    ? _bodyGlow.HasAuras
                    : _wisp != null && _wisp.Ready;
                foreach (KeyValuePair<Renderer, bool> item in _renderers)
                    if (item.Key != null)
                        item.Key.enabled = !visualsReady && item.Value;
            }
            return;
        }
        if (Time.time < _nextAttempt)
            return;
        _nextAttempt = Time.time + 1f;

        GameObject potionEffect = null;
        if (style == "Potion")
        {
            potionEffect = FindPotionEffect();
            // Potion needs the mead's start effect with at least one usable particle child;
            // otherwise it waits for the next attempt.
            if (potionEffect == null || !HasActiveParticles(potionEffect))
            {
                if (!_warningLogged && Time.time >= _warningTime)
                {
                    BetterStavesPlugin.Log.LogWarning("Cannot find the medium healing potion visual; retaining the original shield.");
                    _warningLogged = true;
                }
                return;
            }
        }

        // Collected before any visuals are added, so the glow, wisp or copied particles made below
        // are never among the renderers hidden or restored.
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        if (style == "Glow")
        {
            GameObject glowObject = new GameObject("BetterStaves_BodyGlow");
            glowObject.transform.SetParent(transform, false);
            _bodyGlow = glowObject.AddComponent<BodyGlow>();
            // A failed initialise removes the new object and leaves the presentation inactive, so
            // the next attempt a second later starts over.
            if (!_bodyGlow.Initialize(gameObject, _character))
            {
                Destroy(glowObject);
                _bodyGlow = null;
                if (!_warningLogged && Time.time >= _warningTime)
                {
                    BetterStavesPlugin.Log.LogWarning("Cannot find the Draugr Fang glow material; retaining the original shield.");
                    _warningLogged = true;
                }
                return;
            }
            _visuals.Add(glowObject);
        }
        else if (style == "Wisp")
        {
            GameObject wispObject = new GameObject("BetterStaves_Wisp");
            wispObject.transform.SetParent(transform, false);
            _wisp = wispObject.AddComponent<WispOrbit>();
            if (!_wisp.Initialize(gameObject, _character))
            {
                Destroy(wispObject);
                _wisp = null;
                if (!_warningLogged && Time.time >= _warningTime)
                {
                    BetterStavesPlugin.Log.LogWarning("Cannot find the wisp glow material; retaining the original shield.");
                    _warningLogged = true;
                }
                return;
            }
            _visuals.Add(wispObject);
        }
        else if (style == "Matte" && !CreateMatteBubble())
        {
            if (!_warningLogged && Time.time >= _warningTime)
            {
                BetterStavesPlugin.Log.LogWarning("Cannot create the matte bubble; retaining the original shield.");
                _warningLogged = true;
            }
            return;
        }

        // Each active particle child except flare is cloned under the shield. Each copy is
        // cleared, set to loop and restarted, so it keeps emitting while the shield object exists.
        if (potionEffect != null)
        {
            foreach (Transform child in potionEffect.transform)
            {
                if (!IsPotionParticle(child))
                    continue;
                GameObject copy = Instantiate(child.gameObject, transform, false);
                _visuals.Add(copy);
                foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = particle.main;
                    main.loop = true;
                    particle.Play(true);
                }
            }
        }

        // Every renderer is recorded with its current flag. For Matte and Potion all of them but
        // the matte sphere are disabled here. For Glow and Wisp, hiding waits for the active
        // branch above, once the replacement is ready.
        foreach (Renderer renderer in renderers)
        {
            _renderers.Add(renderer, renderer.enabled);
            if (_bodyGlow == null && _wisp == null)
                renderer.enabled = renderer == _matteRenderer && renderer.enabled;
        }
        _active = true;
    }

    /// <summary>
    /// Puts a tinted copy of the glow material with a plain white texture on the direct child
    /// Sphere, keeping the old material array for RestoreShield. It returns false without changes
    /// if the sphere, its renderer, the glow material or its _MainTex or _Color properties are
    /// missing.
    /// </summary>
    bool CreateMatteBubble()
    {
        Transform sphere = transform.Find("Sphere");
        Renderer renderer = sphere != null ? sphere.GetComponent<Renderer>() : null;
        Material glow = EffectChanges.FindGlowMaterial();
        if (renderer == null || glow == null ||
            !glow.HasProperty("_MainTex") || !glow.HasProperty("_Color"))
            return false;

        _matteRenderer = renderer;
        _originalMaterials = renderer.sharedMaterials;
        _matteMaterial = new Material(glow)
        {
            name = "BetterStaves_MatteBubble"
        };
        _matteMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
        _matteMaterial.SetColor("_Color", new Color(1f, 0.08f, 0.08f, 0.14f));
        _matteMaterial.SetFloat("_SoftParticlesEnabled", 0f);
        _matteMaterial.DisableKeyword("_SOFTPARTICLES_ON");
        renderer.sharedMaterial = _matteMaterial;
        return true;
    }

    /// <summary>
    /// Follows the medium health mead through its item data to its consume status effect. It
    /// returns the first enabled start-effect prefab with the expected name; a missing link at any
    /// step yields null.
    /// </summary>
    static GameObject FindPotionEffect()
    {
        ObjectDB database = ObjectDB.instance;
        if (database == null)
            return null;
        GameObject mead = database.GetItemPrefab("MeadHealthMedium");
        ItemDrop itemDrop = mead != null ? mead.GetComponent<ItemDrop>() : null;
        StatusEffect consumeEffect = itemDrop?.m_itemData?.m_shared?.m_consumeStatusEffect;
        if (consumeEffect == null || consumeEffect.m_startEffects?.m_effectPrefabs == null)
            return null;
        foreach (EffectList.EffectData item in consumeEffect.m_startEffects.m_effectPrefabs)
            if (item.m_enabled && item.m_prefab != null && item.m_prefab.name == "vfx_Potion_health_medium")
                return item.m_prefab;
        return null;
    }

    /// <summary>
    /// Uses the same test as the copy loop, so an accepted effect yields at least one copy.
    /// </summary>
    static bool HasActiveParticles(GameObject effect)
    {
        foreach (Transform child in effect.transform)
            if (IsPotionParticle(child))
                return true;
        return false;
    }

    /// <summary>
    /// Accepts only active direct children that carry their own ParticleSystem and are not named
    /// flare.
    /// </summary>
    static bool IsPotionParticle(Transform child)
    {
        return child.gameObject.activeSelf &&
               child.name != "flare" &&
               child.GetComponent<ParticleSystem>() != null;
    }

    /// <summary>
    /// Undoes every kind of activation in one pass: matte materials, then renderer flags, then
    /// created visuals. Fields are left as before activation, so Update can build again.
    /// </summary>
    void RestoreShield()
    {
        if (_matteRenderer != null && _originalMaterials != null)
            _matteRenderer.sharedMaterials = _originalMaterials;
        if (_matteMaterial != null)
            Destroy(_matteMaterial);
        _matteRenderer = null;
        _originalMaterials = null;
        _matteMaterial = null;

        foreach (KeyValuePair<Renderer, bool> item in _renderers)
            if (item.Key != null)
                item.Key.enabled = item.Value;
        _renderers.Clear();
        foreach (GameObject visual in _visuals)
        {
            if (visual == null)
                continue;
            // Deactivating first stops the visual drawing at once, since Destroy only takes effect
            // at the end of the frame.
            visual.SetActive(false);
            Destroy(visual);
        }
        _visuals.Clear();
        _bodyGlow = null;
        _wisp = null;
        _active = false;
    }

    /// <summary>
    /// Only the material copy needs explicit destruction; the created visuals are children of this
    /// object and go with it.
    /// </summary>
    void OnDestroy()
    {
        if (_matteMaterial != null)
            Destroy(_matteMaterial);
    }
}
