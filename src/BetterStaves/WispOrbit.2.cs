using BepInEx.Configuration;
using UnityEngine;

namespace BetterStaves;

/// <summary>
/// Circles a small red particle orb with a trail around the shielded character's collider, and
/// hides it while no enabled collider is found.
/// </summary>
internal sealed class WispOrbit : MonoBehaviour
{
    private GameObject _shield;
    private Character _character;
    private GameObject _orb;
    private ParticleSystem _particles;
    private TrailRenderer _trail;
    private float _nextLookup;
    private float _warningTime;
    private bool _warningLogged;

    internal bool Ready => _orb != null && _orb.activeSelf;

    /// <summary>
    /// Returns false and builds nothing without the glow material. The orb starts inactive, so
    /// Ready stays false until Update first places it.
    /// </summary>
    internal bool Initialize(GameObject shield, Character character)
    {
        Material? glow = EffectChanges.FindGlowMaterial();
        if (glow == null) return false;

        _shield = shield;
        _character = character;
        // The missing-character warning may log only after this 10-second grace period, and at
        // most once.
        _warningTime = Time.time + 10f;
        _orb = new GameObject("BetterStaves_WispOrb");
        _orb.transform.SetParent(transform, false);

        _particles = _orb.AddComponent<ParticleSystem>();
        // Stop and clear the system before configuring it; Update calls Play when the orb is first
        // shown.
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

        ParticleSystemRenderer renderer = _orb.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = glow;

        _trail = _orb.AddComponent<TrailRenderer>();
        _trail.sharedMaterial = glow;
        _trail.time = 0.25f;
        _trail.minVertexDistance = 0.02f;
        _trail.startWidth = 0.07f;
        _trail.endWidth = 0f;
        _trail.startColor = new Color(1f, 0.03f, 0.03f, 0.5f);
        _trail.endColor = new Color(1f, 0.03f, 0.03f, 0f);
        _orb.SetActive(false);

        return true;
    }

    internal void SetCharacter(Character character)
    {
        // Clearing on a change keeps the trail from streaking across from the old character.
        if (_character != character && _trail != null) _trail.Clear();
        _character = character;
    }

    private void Update()
    {
        // While no character is known, retry the lookup at most once per second.
        if (_character == null && Time.time >= _nextLookup)
        {
            _nextLookup = Time.time + 1f;
            _character = EffectChanges.FindShieldCharacter(_shield);
        }

        CapsuleCollider? collider = _character != null ? _character.GetCollider() : null;
        if (collider == null || !collider.enabled)
        {
            if (_orb.activeSelf) _orb.SetActive(false);
            if (!_warningLogged && Time.time >= _warningTime)
            {
                BetterStavesPlugin.Log.LogWarning(
                    "Cannot find the protected character for the shield wisp.");
                _warningLogged = true;
            }
            return;
        }

        Bounds bounds = collider.bounds;
        // Example: extents x 0.4 and z 0.3 give a radius of 0.6.
        float radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.2f;
        // 1.1 radians per second is about one lap every 5.7 seconds.
        float angle = Time.time * 1.1f;
        _orb.transform.position = bounds.center + new Vector3(
            Mathf.Cos(angle) * radius,
            0f,
            Mathf.Sin(angle) * radius);

        if (!_orb.activeSelf)
        {
            _orb.SetActive(true);
            // Clear before showing so no trail is drawn from where the orb was hidden.
            _trail.Clear();
            _particles.Play();
        }
    }
}
