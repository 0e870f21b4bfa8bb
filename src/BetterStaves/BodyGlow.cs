/*
 * Keeps a red particle glow on each visible body mesh of the character a shield protects.
 * Initialize has to run first, because it stores the shield, the character and the glow material.
 * After that, Update rechecks the character's renderers once per second. It adds an aura child
 * under each new renderer and destroys any aura whose renderer is gone, hidden, no longer under
 * the character, or replaced by a better one. Skinned renderers come first, and plain mesh
 * renderers are used only when no skinned renderer qualifies. Switching to a different character,
 * or disabling the component, removes every aura.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterStaves;

internal sealed class BodyGlow : MonoBehaviour
{
    /// <summary>
    /// Maps each body renderer to the particle object drawn on it, so a renderer never gets a
    /// second aura.
    /// </summary>
    private readonly Dictionary<Renderer, GameObject> _auras = new();
    private GameObject _shield;
    private Character _character;
    private Material _material;
    /// <summary>
    /// Time.time at which the next refresh may run. It starts at zero, so the first Update
    /// refreshes at once.
    /// </summary>
    private float _nextRefresh;
    /// <summary>
    /// End of a ten-second grace period after Initialize. Before it, a missing character or mesh is
    /// not reported, so brief loading gaps stay quiet.
    /// </summary>
    private float _warningTime;
    /// <summary>
    /// Each flag makes its warning log only once for this component.
    /// </summary>
    private bool _missingCharacterLogged;
    private bool _missingRendererLogged;

    internal bool HasAuras => _auras.Count > 0;

    /// <summary>
    /// Returns false when no glow material is found, so the caller can tell that the glow cannot be
    /// drawn.
    /// </summary>
    internal bool Initialize(GameObject shield, Character character)
    {
        _shield = shield;
        _character = character;
        _warningTime = Time.time + 10f;
        _material = EffectChanges.FindGlowMaterial();
        return _material != null;
    }

    /// <summary>
    /// Existing auras sit on the old character's renderers, so a different character clears them
    /// all. Passing the same character keeps them.
    /// </summary>
    internal void SetCharacter(Character character)
    {
        if (_character != character)
            ClearAuras();

        _character = character;
    }

    private void Update()
    {
        // Limits the hierarchy scans below to one pass per second.
        if (Time.time < _nextRefresh)
            return;

        _nextRefresh = Time.time + 1f;

        // When the character is unset or destroyed, it is looked up from the shield again on every
        // refresh.
        if (_character == null)
            _character = EffectChanges.FindShieldCharacter(_shield);

        if (_character == null)
        {
            if (!_missingCharacterLogged && Time.time >= _warningTime)
            {
                BetterStavesPlugin.Log.LogWarning("Cannot find the protected character for the shield body glow.");
                _missingCharacterLogged = true;
            }

            return;
        }

        // Records whether any skinned renderer qualified in this pass. It decides both whether
        // mesh renderers are tried and whether existing mesh-renderer auras are removed.
        bool hasSkinnedRenderer = false;
        foreach (SkinnedMeshRenderer renderer in _character.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Renderers under the shield's own transform are skipped so the shield visual does not
            // glow. Disabled, meshless or inactive renderers give the particle shape nothing to
            // emit from.
            if (renderer.enabled &&
                renderer.sharedMesh != null &&
                !renderer.transform.IsChildOf(_shield.transform) &&
                renderer.gameObject.activeInHierarchy)
            {
                hasSkinnedRenderer = true;
                if (!_auras.ContainsKey(renderer))
                    AddAura(renderer);
            }
        }

        // Fallback for bodies made of static meshes. Each one needs a MeshFilter holding a mesh to
        // serve as the particle shape.
        if (!hasSkinnedRenderer)
        {
            foreach (MeshRenderer renderer in _character.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();
                if (renderer.enabled &&
                    renderer.gameObject.activeInHierarchy &&
                    meshFilter != null &&
                    meshFilter.sharedMesh != null &&
                    !renderer.transform.IsChildOf(_shield.transform) &&
                    !_auras.ContainsKey(renderer))
                {
                    AddAura(renderer);
                }
            }
        }

        // Removals are collected first, because the dictionary cannot change while it is being
        // enumerated.
        List<Renderer> removed = new();
        foreach (KeyValuePair<Renderer, GameObject> aura in _auras)
        {
            // Mesh-renderer aura particles must not continue drawing
            // after a skinned renderer replaces the mesh-renderer fallback.
            if (aura.Key == null ||
                !aura.Key.enabled ||
                !aura.Key.gameObject.activeInHierarchy ||
                !aura.Key.transform.IsChildOf(_character.transform) ||
                (hasSkinnedRenderer && aura.Key is MeshRenderer))
            {
                // SetActive(false) hides the aura immediately, while Destroy only takes effect at
                // the end of the frame.
                if (aura.Value != null)
                {
                    aura.Value.SetActive(false);
                    Destroy(aura.Value);
                }

                removed.Add(aura.Key);
            }
        }

        foreach (Renderer renderer in removed)
            _auras.Remove(renderer);

        // An empty map after the grace period means nothing visible was found on the character.
        if (_auras.Count == 0 && !_missingRendererLogged && Time.time >= _warningTime)
        {
            BetterStavesPlugin.Log.LogWarning(
                $"Cannot create protection body glow: no visible body mesh on {_character.name}.");
            _missingRendererLogged = true;
        }
    }

    private void AddAura(Renderer renderer)
    {
        GameObject aura = new("BetterStaves_BodyAura");
        // Passing false for worldPositionStays places the aura at the renderer's local origin, so
        // it follows the renderer.
        aura.transform.SetParent(renderer.transform, false);

        ParticleSystem particleSystem = aura.AddComponent<ParticleSystem>();
        // A new particle system plays on awake by default. Stopping and clearing it lets the
        // settings below start cleanly at Play.
        particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = particleSystem.main;
        main.loop = true;
        // Looping with prewarm shows the glow at full density right away. At 90 particles per
        // second with a 1.5 s lifetime, about 135 are alive, under the cap of 160.
        main.prewarm = true;
        main.startLifetime = 1.5f;
        main.startSpeed = 0f;
        main.startSize = 0.28f;
        main.startColor = new Color(1f, 0.03f, 0.03f, 0.23f);
        // Local space plus zero speed keeps the particles fixed to the body as it moves.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 160;

        ParticleSystem.EmissionModule emission = particleSystem.emission;
        emission.rateOverTime = 90f;

        ParticleSystem.ShapeModule shape = particleSystem.shape;
        // The particles emit from the renderer's surface; a skinned shape follows the animated
        // pose.
        if (renderer is SkinnedMeshRenderer skinnedMeshRenderer)
        {
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = skinnedMeshRenderer;
        }
        else if (renderer is MeshRenderer meshRenderer)
        {
            shape.shapeType = ParticleSystemShapeType.MeshRenderer;
            shape.meshRenderer = meshRenderer;
        }

        // Vertex colours are ignored, so every particle keeps the red start colour.
        shape.useMeshColors = false;

        ParticleSystemRenderer particleRenderer = aura.GetComponent<ParticleSystemRenderer>();
        particleRenderer.sharedMaterial = _material;

        particleSystem.Play();
        _auras.Add(renderer, aura);
    }

    /// <summary>
    /// A component that is enabled again rebuilds its auras on its next refresh.
    /// </summary>
    private void OnDisable() => ClearAuras();

    private void ClearAuras()
    {
        foreach (GameObject aura in _auras.Values)
        {
            // Null entries are aura objects Unity has already destroyed, for example together with
            // their renderer.
            if (aura == null)
                continue;

            aura.SetActive(false);
            Destroy(aura);
        }

        _auras.Clear();
    }
}
