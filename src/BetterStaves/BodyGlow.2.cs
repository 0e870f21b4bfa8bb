using System.Collections.Generic;
using UnityEngine;

namespace BetterStaves
{
    /// <summary>
    /// Puts a particle aura on each visible body mesh of the protected character. It rescans once
    /// per second, adding auras for new meshes and removing auras whose mesh has gone.
    /// </summary>
    internal sealed class BodyGlow : MonoBehaviour
    {
        private readonly Dictionary<Renderer, GameObject> _auras = [];
        private GameObject _shield;
        private Character _character;
        private Material _material;
        private float _nextRefresh;
        private float _warningTime;
        private bool _missingCharacterLogged;
        private bool _missingRendererLogged;

        internal bool HasAuras => _auras.Count > 0;

        internal bool Initialize(GameObject shield, Character character)
        {
            _shield = shield;
            _character = character;
            // Warnings wait 10 seconds so a character or mesh that is still loading is not
            // reported.
            _warningTime = Time.time + 10f;
            _material = EffectChanges.FindGlowMaterial();
            // False when the glow material is missing; the caller then destroys this component.
            return _material != null;
        }

        internal void SetCharacter(Character character)
        {
            // Auras are parented to the old character's meshes, so they are dropped when the
            // character changes.
            if (_character != character)
            {
                ClearAuras();
            }

            _character = character;
        }

        private void Update()
        {
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 1f;
            if (_character == null)
            {
                _character = EffectChanges.FindShieldCharacter(_shield);
            }
            if (_character == null)
            {
                if (!_missingCharacterLogged && Time.time >= _warningTime)
                {
                    BetterStavesPlugin.Log.LogWarning("Cannot find the protected character for the shield body glow.");
                    _missingCharacterLogged = true;
                }
                return;
            }

            bool meshesReady = false;
            foreach (SkinnedMeshRenderer skinnedRenderer in _character.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Renderers under the shield itself are skipped, so the shield's own meshes never
                // get an aura.
                if (!skinnedRenderer.enabled || skinnedRenderer.sharedMesh == null || skinnedRenderer.transform.IsChildOf(_shield.transform) || !skinnedRenderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                meshesReady = true;
                if (!_auras.ContainsKey(skinnedRenderer))
                {
                    AddAura(skinnedRenderer);
                }
            }
            // Plain mesh renderers are a fallback, used only when no skinned mesh qualified this
            // pass.
            if (!meshesReady)
            {
                foreach (MeshRenderer meshRenderer in _character.GetComponentsInChildren<MeshRenderer>())
                {
                    MeshFilter filter = meshRenderer.GetComponent<MeshFilter>();
                    if (meshRenderer.enabled && meshRenderer.gameObject.activeInHierarchy && filter != null && filter.sharedMesh != null && !meshRenderer.transform.IsChildOf(_shield.transform) && !_auras.ContainsKey(meshRenderer))
                    {
                        AddAura(meshRenderer);
                    }
                }
            }

            List<Renderer> invalid = [];
            foreach (KeyValuePair<Renderer, GameObject> item in _auras)
            {
                // Mesh-renderer auras are also dropped once skinned meshes appear, so the two
                // kinds never coexist after a scan.
                if (item.Key == null || !item.Key.enabled || !item.Key.gameObject.activeInHierarchy || !item.Key.transform.IsChildOf(_character.transform) || (meshesReady && item.Key is MeshRenderer))
                {
                    if (item.Value != null)
                    {
                        // Destroy is deferred to the end of the frame, so the aura is also
                        // deactivated to hide it at once.
                        item.Value.SetActive(false);
                        Destroy(item.Value);
                    }
                    invalid.Add(item.Key);
                }
            }
            // Keys are removed after the loop because changing a dictionary while enumerating it
            // throws.
            foreach (Renderer renderer in invalid) _auras.Remove(renderer);
            if (_auras.Count == 0 && !_missingRendererLogged && Time.time >= _warningTime)
            {
                BetterStavesPlugin.Log.LogWarning("Cannot create protection body glow: no visible body mesh on " + _character.name + ".");
                _missingRendererLogged = true;
            }
        }

        /// <summary>
        /// At 90 particles per second and 1.5 s lifetime, about 135 particles are alive at once,
        /// which is under the 160 cap. Local simulation space makes them follow the mesh.
        /// </summary>
        private void AddAura(Renderer renderer)
        {
            GameObject aura = new("BetterStaves_BodyAura");
            aura.transform.SetParent(renderer.transform, false);
            ParticleSystem particles = aura.AddComponent<ParticleSystem>();
            // A new ParticleSystem plays on its own, so it is stopped and cleared before
            // configuring and then started again.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.prewarm = true;
            main.startLifetime = 1.5f;
            main.startSpeed = 0f;
            main.startSize = 0.28f;
            main.startColor = new Color(1f, 0.03f, 0.03f, 0.23f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 160;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 90f;
            ParticleSystem.ShapeModule shape = particles.shape;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                shape.skinnedMeshRenderer = skinned;
            }
            else if (renderer is MeshRenderer meshRenderer)
            {
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = meshRenderer;
            }
            // Uses the start color rather than the mesh's vertex colors.
            shape.useMeshColors = false;
            aura.GetComponent<ParticleSystemRenderer>().sharedMaterial = _material;
            particles.Play();
            _auras.Add(renderer, aura);
        }

        /// <summary>
        /// The auras are removed while disabled; the next refresh after re-enabling rebuilds them.
        /// </summary>
        private void OnDisable()
        {
            ClearAuras();
        }

        private void ClearAuras()
        {
            foreach (GameObject aura in _auras.Values)
            {
                if (aura == null) continue;
                aura.SetActive(false);
                Destroy(aura);
            }
            _auras.Clear();
        }
    }
}
