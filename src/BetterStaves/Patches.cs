/*
 * Changes staff visual and sound effects as they spawn. EffectList.Create and ZNetView.Awake
 * postfixes hand each new object to EffectChanges.Apply, which recognizes effects by the name of
 * the object or any ancestor: the protection shield gets a ShieldPresentation component, and frost
 * launch and hit effects lose their smoke renderers. Camera shakers under fracturing effects are
 * kept from starting, and their sounds are turned down after playing and updating.
 * ShieldPresentation checks the Protection settings every frame, replacing the shield's renderers
 * with the chosen visual and restoring them when disabled or when the style changes.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace BetterStaves
{
    internal static class EffectChanges
    {
        /// <summary>
        /// Walks from the component up through every ancestor, so a shaker or sound nested anywhere
        /// under a matching effect counts; a name matches exactly or with the "(Clone)" suffix
        /// Unity gives instances, e.g. "fx_iceshard_hit" is 15 characters and
        /// "fx_iceshard_hit(Clone)" is 22.
        /// </summary>
        internal static bool IsNamed(Component component, params string[] names)
        {
            for (Transform current = component.transform; current != null; current = current.parent)
            {
                string name = current.gameObject.name;
                foreach (string expected in names)
                {
                    // The length check allows nothing between the expected name and "(Clone)", so
                    // a longer name that merely starts the same way does not match.
                    if (name == expected || (name.Length == expected.Length + 7
                        && name.StartsWith(expected, System.StringComparison.Ordinal)
                        && name.EndsWith("(Clone)", System.StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static readonly string[] FracturingEffects =
        {
            "fx_clusterbombstaff_hit",
            "fx_clusterbombstaff_splinter_hit",
            "sfx_staff_grenade_impact_big",
            "sfx_staff_grenade_impact_small"
        };

        internal static bool IsFracturing(Component component)
        {
            return IsNamed(component, FracturingEffects);
        }

        /// <summary>
        /// Follows the BowDraugrFang prefab down to one particle renderer and returns its shared
        /// material, or null if any step is missing; callers must copy it before changing it.
        /// </summary>
        internal static Material FindGlowMaterial()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject fangPrefab = db != null ? db.GetItemPrefab("BowDraugrFang") : null;
            Transform fangEffect = fangPrefab != null ? fangPrefab.transform.Find("attach/DraugrFangBow/Particle System") : null;
            ParticleSystemRenderer renderer = fangEffect != null ? fangEffect.GetComponent<ParticleSystemRenderer>() : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// Reads the owner's user and object ids from the shield's ZDO; a zero in either means no
        /// owner is recorded, so null is returned instead of looking up an instance.
        /// </summary>
        internal static Character FindShieldCharacter(GameObject shield)
        {
            ZNetView view = shield.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ZNetScene.instance == null) return null;
            ZDO zdo = view.GetZDO();
            long ownerUserId = zdo.GetLong(ZDOVars.s_ownerZDOUserId, 0);
            // The object id is stored as a long and narrowed to the uint that ZDOID takes.
            uint ownerObjectId = (uint)zdo.GetLong(ZDOVars.s_ownerZDOId, 0);
            if (ownerUserId == 0 || ownerObjectId == 0) return null;
            GameObject owner = ZNetScene.instance.FindInstance(new ZDOID(ownerUserId, ownerObjectId));
            return owner != null ? owner.GetComponent<Character>() : null;
        }

        /// <summary>
        /// The shield branch runs regardless of the Protection toggle, since ShieldPresentation
        /// checks it every frame; Frost is checked only at spawn, so toggling it leaves effects
        /// already spawned unchanged.
        /// </summary>
        internal static void Apply(GameObject effect, Transform parent = null)
        {
            if (effect == null) return;
            if (IsNamed(effect.transform, "vfx_StaffShield"))
            {
                ShieldPresentation presentation = effect.GetComponent<ShieldPresentation>();
                // Reuses an existing component, since both postfixes can reach the same object and
                // a second presentation would fight the first.
                if (presentation == null) presentation = effect.AddComponent<ShieldPresentation>();
                // Only the EffectList path supplies a parent, so objects seen through
                // ZNetView.Awake get no character here.
                if (parent != null) presentation.SetCharacter(parent.GetComponentInParent<Character>());
            }
            else if (BetterStavesPlugin.Frost.Value && IsNamed(effect.transform, "fx_iceshard_launch", "fx_iceshard_hit"))
            {
                Transform smoke = effect.transform.Find("smoke");
                // Includes inactive children so smoke that switches on later is hidden too.
                if (smoke != null) foreach (ParticleSystemRenderer renderer in smoke.GetComponentsInChildren<ParticleSystemRenderer>(true)) renderer.enabled = false;
            }
        }
    }

    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class EffectListCreatePatch
    {
        /// <summary>
        /// Runs after every EffectList.Create with all objects it created; Apply ignores null
        /// entries.
        /// </summary>
        private static void Postfix(GameObject[] __result, Transform baseParent)
        {
            foreach (GameObject effect in __result) EffectChanges.Apply(effect, baseParent);
        }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class NetworkEffectPatch
    {
        /// <summary>
        /// Catches networked effects spawned without going through EffectList.
        /// </summary>
        private static void Postfix(ZNetView __instance) => EffectChanges.Apply(__instance.gameObject);
    }

    [HarmonyPatch(typeof(CamShaker), "Start")]
    internal static class FracturingShakePatch
    {
        /// <summary>
        /// Returning false skips Start, so the shake never begins; it happens only while Fracturing
        /// is enabled and the shaker sits under a fracturing effect.
        /// </summary>
        private static bool Prefix(CamShaker __instance)
        {
            return !BetterStavesPlugin.Fracturing.Value || !EffectChanges.IsFracturing(__instance);
        }
    }

    internal static class FracturingSound
    {
        /// <summary>
        /// Each qualifying call scales the source's current volume by 0.25, a 75% cut, and only
        /// while the source is playing.
        /// </summary>
        internal static void ReduceVolume(ZSFX sound)
        {
            if (!BetterStavesPlugin.Fracturing.Value || !EffectChanges.IsFracturing(sound)) return;
            AudioSource source = sound.GetComponent<AudioSource>();
            if (source != null && source.isPlaying) source.volume *= 0.25f;
        }
    }

    [HarmonyPatch(typeof(ZSFX), "Play")]
    internal static class FracturingSoundPlayPatch
    {
        private static void Postfix(ZSFX __instance) => FracturingSound.ReduceVolume(__instance);
    }

    [HarmonyPatch(typeof(ZSFX), "CustomUpdate")]
    internal static class FracturingSoundUpdatePatch
    {
        private static void Postfix(ZSFX __instance) => FracturingSound.ReduceVolume(__instance);
    }

    internal sealed class ShieldPresentation : MonoBehaviour
    {
        /// <summary>
        /// Each shield renderer with its enabled state captured at activation, so RestoreShield can
        /// put it back exactly.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _renderers = [];
        /// <summary>
        /// Objects created as the replacement visual, destroyed when the shield is restored.
        /// </summary>
        private readonly List<GameObject> _visuals = [];
        private Character _character;
        private BodyGlow _bodyGlow;
        private WispOrbit _wisp;
        private Renderer _matteRenderer;
        private Material[] _originalMaterials;
        private Material _matteMaterial;
        private bool _active;
        private string _selectedStyle;
        private bool _warningLogged;
        /// <summary>
        /// _nextAttempt limits setup to one try per second; _warningTime holds warnings back for 10
        /// seconds so assets that load late do not log.
        /// </summary>
        private float _nextAttempt;
        private float _warningTime;

        private void Awake()
        {
            _warningTime = Time.time + 10f;
        }

        /// <summary>
        /// A null character is ignored so a later call cannot clear one already set; an existing
        /// glow or wisp receives the new character too.
        /// </summary>
        internal void SetCharacter(Character character)
        {
            if (character == null) return;
            _character = character;
            if (_bodyGlow != null) _bodyGlow.SetCharacter(character);
            if (_wisp != null) _wisp.SetCharacter(character);
        }

        private void Update()
        {
            if (!BetterStavesPlugin.Protection.Value)
            {
                if (_active) RestoreShield();
                // Resetting the grace period and warning flag gives a fresh start when Protection
                // is enabled again.
                _warningTime = Time.time + 10f;
                _warningLogged = false;
                _selectedStyle = null;
                return;
            }
            string style = BetterStavesPlugin.ProtectionStyle.Value;
            // A style change tears down the current visual and zeroes _nextAttempt so the new
            // style is tried on this same frame.
            if (_selectedStyle != style)
            {
                if (_active) RestoreShield();
                _selectedStyle = style;
                _warningLogged = false;
                _warningTime = Time.time + 10f;
                _nextAttempt = 0f;
            }
            // An unrecognized style leaves the original shield and is logged once per selection.
            if (style != "Glow" && style != "Potion" && style != "Wisp" && style != "Matte")
            {
                if (!_warningLogged)
                {
                    BetterStavesPlugin.Log.LogError("Unknown Protection visual style '" + style + "'; retaining the original shield.");
                    _warningLogged = true;
                }
                return;
            }

            // Once active, Potion and Matte need no per-frame work; for Glow and Wisp the original
            // renderers stay at their captured state until the aura is ready, then are hidden.
            if (_active)
            {
                if (_bodyGlow != null || _wisp != null)
                {
                    // Glow takes precedence; the wisp's readiness is used only when no glow
                    // exists.
                    bool auraReady = _bodyGlow != null ? _bodyGlow.HasAuras : _wisp != null && _wisp.Ready;
                    foreach (KeyValuePair<Renderer, bool> item in _renderers)
                    {
                        if (item.Key != null) item.Key.enabled = !auraReady && item.Value;
                    }
                }
                return;
            }
            if (Time.time < _nextAttempt) return;
            _nextAttempt = Time.time + 1f;

            GameObject effect = null;
            if (style == "Potion")
            {
                effect = FindPotionEffect();
                // The potion prefab must have at least one eligible particle child, or there is
                // nothing to clone.
                if (effect == null || !HasActiveParticles(effect))
                {
                    if (!_warningLogged && Time.time >= _warningTime)
                    {
                        BetterStavesPlugin.Log.LogWarning("Cannot find the medium healing potion visual; retaining the original shield.");
                        _warningLogged = true;
                    }
                    return;
                }
            }

            // Collected before any replacement objects are added, so the new glow, wisp or
            // particle clones are not recorded or hidden.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            if (style == "Glow")
            {
                GameObject container = new("BetterStaves_BodyGlow");
                container.transform.SetParent(transform, false);
                _bodyGlow = container.AddComponent<BodyGlow>();
                // On failure the container is destroyed and setup is retried after the one-second
                // wait.
                if (!_bodyGlow.Initialize(gameObject, _character))
                {
                    Destroy(container);
                    _bodyGlow = null;
                    if (!_warningLogged && Time.time >= _warningTime)
                    {
                        BetterStavesPlugin.Log.LogWarning("Cannot find the Draugr Fang glow material; retaining the original shield.");
                        _warningLogged = true;
                    }
                    return;
                }
                _visuals.Add(container);
            }
            else if (style == "Wisp")
            {
                GameObject container = new("BetterStaves_Wisp");
                container.transform.SetParent(transform, false);
                _wisp = container.AddComponent<WispOrbit>();
                if (!_wisp.Initialize(gameObject, _character))
                {
                    Destroy(container);
                    _wisp = null;
                    if (!_warningLogged && Time.time >= _warningTime)
                    {
                        BetterStavesPlugin.Log.LogWarning("Cannot find the wisp glow material; retaining the original shield.");
                        _warningLogged = true;
                    }
                    return;
                }
                _visuals.Add(container);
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
            // Only the Potion branch sets effect, so this cloning runs for that style alone.
            if (effect != null)
            {
                foreach (Transform child in effect.transform)
                {
                    if (!IsPotionParticle(child)) continue;
                    GameObject clone = Instantiate(child.gameObject, transform, false);
                    _visuals.Add(clone);
                    foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Stopping and clearing before setting loop makes each clone start empty
                        // and repeat indefinitely instead of playing once.
                        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        ParticleSystem.MainModule main = particles.main;
                        main.loop = true;
                        particles.Play(true);
                    }
                }
            }
            // Potion and Matte hide every original renderer except the matte sphere, which keeps
            // its prior state; Glow and Wisp leave them on for Update to hide.
            foreach (Renderer renderer in renderers)
            {
                // The dictionary is empty here because setup runs only while inactive and
                // RestoreShield clears it.
                _renderers.Add(renderer, renderer.enabled);
                if (_bodyGlow == null && _wisp == null) renderer.enabled = renderer == _matteRenderer && renderer.enabled;
            }
            _active = true;
        }

        /// <summary>
        /// Turns the Sphere child into a flat translucent red bubble (alpha 0.14) using a copy of
        /// the Draugr Fang particle material with a white texture and soft particles off; the
        /// sphere's original materials are saved for restoring.
        /// </summary>
        private bool CreateMatteBubble()
        {
            Transform sphere = transform.Find("Sphere");
            Renderer renderer = sphere != null ? sphere.GetComponent<Renderer>() : null;
            Material reference = EffectChanges.FindGlowMaterial();
            if (renderer == null || reference == null || !reference.HasProperty("_MainTex") || !reference.HasProperty("_Color"))
            {
                return false;
            }
            _matteRenderer = renderer;
            _originalMaterials = renderer.sharedMaterials;
            // A copy, so the shared fang material stays unchanged; this presentation owns it and
            // destroys it on restore or destroy.
            _matteMaterial = new Material(reference) { name = "BetterStaves_MatteBubble" };
            _matteMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            _matteMaterial.SetColor("_Color", new Color(1f, 0.08f, 0.08f, 0.14f));
            _matteMaterial.SetFloat("_SoftParticlesEnabled", 0f);
            _matteMaterial.DisableKeyword("_SOFTPARTICLES_ON");
            renderer.sharedMaterial = _matteMaterial;
            return true;
        }

        /// <summary>
        /// Follows the MeadHealthMedium item to its consume status effect and returns the first
        /// enabled start effect named vfx_Potion_health_medium, or null at any missing link.
        /// </summary>
        private static GameObject FindPotionEffect()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            GameObject itemPrefab = db.GetItemPrefab("MeadHealthMedium");
            ItemDrop item = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            StatusEffect status = item != null ? item.m_itemData?.m_shared?.m_consumeStatusEffect : null;
            if (status == null || status.m_startEffects?.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData data in status.m_startEffects.m_effectPrefabs)
            {
                if (data.m_enabled && data.m_prefab != null && data.m_prefab.name == "vfx_Potion_health_medium") return data.m_prefab;
            }
            return null;
        }

        private static bool HasActiveParticles(GameObject effect)
        {
            foreach (Transform child in effect.transform)
            {
                if (IsPotionParticle(child)) return true;
            }
            return false;
        }

        private static bool IsPotionParticle(Transform child)
        {
            // Eligible children are active, not named "flare", and carry a ParticleSystem on
            // themselves.
            return child.gameObject.activeSelf && child.name != "flare" && child.GetComponent<ParticleSystem>() != null;
        }

        private void RestoreShield()
        {
            // The original materials go back before the matte copy is destroyed, so the renderer
            // never points at a destroyed material.
            if (_matteRenderer != null && _originalMaterials != null) _matteRenderer.sharedMaterials = _originalMaterials;
            if (_matteMaterial != null) Destroy(_matteMaterial);
            _matteRenderer = null;
            _originalMaterials = null;
            _matteMaterial = null;
            foreach (KeyValuePair<Renderer, bool> item in _renderers)
            {
                if (item.Key != null) item.Key.enabled = item.Value;
            }
            _renderers.Clear();
            foreach (GameObject visual in _visuals)
            {
                if (visual == null) continue;
                // Destroy takes effect only at the end of the frame, so deactivating first hides
                // the visual at once.
                visual.SetActive(false);
                Destroy(visual);
            }
            _visuals.Clear();
            _bodyGlow = null;
            _wisp = null;
            _active = false;
        }

        private void OnDestroy()
        {
            // Frees the matte material copy if the shield is destroyed while active; the sphere
            // goes with it, so no materials are restored.
            if (_matteMaterial != null) Destroy(_matteMaterial);
        }
    }
}
