/*
 * Builds a small particle orb with a fading trail that circles the shielded character's collider,
 * drawn with the shared glow material. Initialize creates the orb hidden. Each Update looks up a
 * missing character at most once per second through the shield's network data. It hides the orb
 * while no enabled collider is found, and otherwise moves it around the collider's centre. Ready
 * reports the orb's visibility, which ShieldPresentation uses to decide whether to hide the
 * original bubble.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;
using BepInEx;
using HarmonyLib;

namespace BetterStaves;

sealed class WispOrbit : MonoBehaviour
{
    GameObject _shield;
    Character _character;
    GameObject _orb;
    ParticleSystem _particles;
    TrailRenderer _trail;
    internal bool Ready => _orb != null && _orb.activeSelf;
    float _nextLookup;
    float _warningTime;
    bool _warningLogged;

    /// <summary>
    /// Returns false without creating anything when no glow material exists. The orb starts
    /// inactive, so Ready stays false until Update has placed it.
    /// </summary>
    internal bool Initialize(GameObject shield, Character character)
    {
        Material material = EffectChanges.FindGlowMaterial();
        if (material == null)
            return false;
        _shield = shield;
        _character = character;
        _warningTime = Time.time + 10f;

        _orb = new GameObject("BetterStaves_WispOrb");
        _orb.transform.SetParent(transform, false);
        _particles = _orb.AddComponent<ParticleSystem>();
        // Stopped and cleared right after creation, so it stays idle until Update calls Play.
        _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = _particles.main;
        main.loop = true;
        main.prewarm = true;
        main.startLifetime = 0.25f;
        main.startSpeed = 0f;
        main.startSize = 0.22f;
        main.startColor = new Color(2f, 0.06f, 0.04f, 1f);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 8;
        ParticleSystem.EmissionModule emission = _particles.emission;
        emission.rateOverTime = 20f;
        ParticleSystem.ShapeModule shape = _particles.shape;
        shape.enabled = false;
        _orb.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;

        _trail = _orb.AddComponent<TrailRenderer>();
        _trail.sharedMaterial = material;
        _trail.time = 0.25f;
        _trail.minVertexDistance = 0.02f;
        _trail.startWidth = 0.07f;
        _trail.endWidth = 0f;
        _trail.startColor = new Color(1f, 0.03f, 0.03f, 0.5f);
        _trail.endColor = new Color(1f, 0.03f, 0.03f, 0f);

        _orb.SetActive(false);
        return true;
    }

    /// <summary>
    /// Clearing the trail on a character change stops it drawing a streak from the old position to
    /// the new one.
    /// </summary>
    internal void SetCharacter(Character character)
    {
        if (_character != character && _trail != null)
            _trail.Clear();
        _character = character;
    }

    void Update()
    {
        if (_character == null && Time.time >= _nextLookup)
        {
            _nextLookup = Time.time + 1f;
            _character = EffectChanges.FindShieldCharacter(_shield);
        }

        CapsuleCollider body = _character != null ? _character.GetCollider() : null;
        if (body == null || !body.enabled)
        {
            if (_orb.activeSelf)
                _orb.SetActive(false);
            // Logged once, and only after ten seconds without a usable collider.
            if (!_warningLogged && Time.time >= _warningTime)
            {
                BetterStavesPlugin.Log.LogWarning("Cannot find the protected character for the shield wisp.");
                _warningLogged = true;
            }
            return;
        }

        Bounds bounds = body.bounds;
        // The orbit radius is the larger horizontal half-extent plus 0.2. With extents 0.4 and 0.3
        // that gives 0.6, and at 1.1 radians per second one lap takes about 5.7 seconds.
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.20f;
        float angle = Time.time * 1.1f;
        _orb.transform.position = bounds.center + new Vector3(
            Mathf.Cos(angle) * radius,
            0f,
            Mathf.Sin(angle) * radius);

        // The trail is cleared when the orb reappears, so it does not join the last shown position
        // to the new one.
        if (!_orb.activeSelf)
        {
            _orb.SetActive(true);
            _trail.Clear();
            _particles.Play();
        }
    }
}
