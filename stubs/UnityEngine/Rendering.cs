/*
 * Stand-in for the game engine's rendering, particle, physics and audio components
 * (UnityEngine). Nothing is drawn: each component keeps the state the project sets and reads.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }
public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }
public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
public enum ParticleSystemSimulationSpace { Local, World }
public enum ParticleSystemShapeType { Sphere = 0, MeshRenderer = 13, SkinnedMeshRenderer = 14 }

public static class Debug
{
    /// <summary>
    /// Messages go to standard output with a plain prefix here, unlike Unity, which writes them to
    /// its own log and console with a log type.
    /// </summary>
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.WriteLine("Error: " + message);
}

/// <summary>A shader here is only its name and the properties its materials accept.</summary>
public sealed class Shader : Object
{
    internal readonly HashSet<string> m_properties;

    public Shader(string name, params string[] properties)
    {
        this.name = name;
        m_properties = new HashSet<string>(properties);
    }
}

public class Material : Object
{
    internal readonly Dictionary<string, object> m_values;
    internal readonly HashSet<string> m_keywords;
    public Shader shader { get; }

    public Material(Shader shader)
    {
        this.shader = shader;
        m_values = new Dictionary<string, object>();
        m_keywords = new HashSet<string>();
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        m_values = new Dictionary<string, object>(source.m_values);
        m_keywords = new HashSet<string>(source.m_keywords);
    }

    public bool HasProperty(string property) => shader.m_properties.Contains(property);
    public void SetFloat(string property, float value) => m_values[property] = value;
    public void SetTexture(string property, Texture2D value) => m_values[property] = value;
    public void SetColor(string property, Color value) => m_values[property] = value;
    public Texture2D GetTexture(string property) => m_values.GetValueOrDefault(property) as Texture2D;
    public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
}

public class Texture2D : Object
{
    static Texture2D _white;
    readonly Color[] _pixels;
    public int width { get; }
    public int height { get; }
    public TextureWrapMode wrapMode { get; set; }

    /// <summary>
    /// The format and mipChain arguments are ignored here, unlike Unity, which uses them to lay out
    /// the texture's storage.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public static Texture2D whiteTexture
    {
        get
        {
            if (_white != null)
                return _white;
            _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            for (int i = 0; i < 16; i++)
                _white._pixels[i] = Color.white;
            return _white;
        }
    }

    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
    /// <summary>
    /// Coordinates outside the texture index the flat array directly here, so an x past the width
    /// reads the next row and others throw; Unity clamps or repeats them by wrapMode.
    /// </summary>
    public Color GetPixel(int x, int y) => _pixels[y * width + x];

    /// <summary>There is no graphics device here; the pixels already hold the writes.</summary>
    public void Apply()
    {
    }
}

public class Mesh : Object
{
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    Material[] _materials = Array.Empty<Material>();
    public bool enabled { get; set; } = true;

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null;
        set => _materials = new[] { value };
    }

    public Material[] sharedMaterials
    {
        get => (Material[])_materials.Clone();
        set => _materials = (Material[])value.Clone();
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
}

public class ParticleSystemRenderer : Renderer
{
}

public class TrailRenderer : Renderer
{
    public float time { get; set; }
    public float minVertexDistance { get; set; }
    public float startWidth { get; set; }
    public float endWidth { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }

    /// <summary>No trail points are kept here, so there is nothing to clear.</summary>
    public void Clear()
    {
    }
}

public class ParticleSystem : Component
{
    internal bool m_playing = true;
    internal bool m_loop, m_prewarm, m_useMeshColors = true, m_shapeEnabled = true;
    internal float m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_rateOverTime = 10f;
    internal int m_maxParticles = 1000;
    internal Color m_startColor = Color.white;
    internal ParticleSystemSimulationSpace m_simulationSpace;
    internal ParticleSystemShapeType m_shapeType;
    internal SkinnedMeshRenderer m_skinnedMeshRenderer;
    internal MeshRenderer m_meshRenderer;

    public bool isPlaying => m_playing;
    public MainModule main => new(this);
    public EmissionModule emission => new(this);
    public ShapeModule shape => new(this);

    /// <summary>The engine gives every particle system a renderer.</summary>
    internal override void OnAdded()
    {
        if (GetComponent<ParticleSystemRenderer>() == null)
            gameObject.AddComponent<ParticleSystemRenderer>();
    }

    public void Play(bool withChildren = true) => SetPlaying(true, withChildren);
    /// <summary>
    /// stopBehavior is ignored here, so both values only clear the playing flag, while Unity's
    /// StopEmittingAndClear also removes particles already alive.
    /// </summary>
    public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) => SetPlaying(false, withChildren);

    void SetPlaying(bool playing, bool withChildren)
    {
        foreach (ParticleSystem system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            system.m_playing = playing;
    }

    public readonly struct MainModule(ParticleSystem system)
    {
        public bool loop { get => system.m_loop; set => system.m_loop = value; }
        public bool prewarm { get => system.m_prewarm; set => system.m_prewarm = value; }
        public float startLifetime { get => system.m_startLifetime; set => system.m_startLifetime = value; }
        public float startSpeed { get => system.m_startSpeed; set => system.m_startSpeed = value; }
        public float startSize { get => system.m_startSize; set => system.m_startSize = value; }
        public Color startColor { get => system.m_startColor; set => system.m_startColor = value; }
        public ParticleSystemSimulationSpace simulationSpace { get => system.m_simulationSpace; set => system.m_simulationSpace = value; }
        public int maxParticles { get => system.m_maxParticles; set => system.m_maxParticles = value; }
    }

    public readonly struct EmissionModule(ParticleSystem system)
    {
        public float rateOverTime { get => system.m_rateOverTime; set => system.m_rateOverTime = value; }
    }

    public readonly struct ShapeModule(ParticleSystem system)
    {
        public bool enabled { get => system.m_shapeEnabled; set => system.m_shapeEnabled = value; }
        public ParticleSystemShapeType shapeType { get => system.m_shapeType; set => system.m_shapeType = value; }
        public SkinnedMeshRenderer skinnedMeshRenderer { get => system.m_skinnedMeshRenderer; set => system.m_skinnedMeshRenderer = value; }
        public MeshRenderer meshRenderer { get => system.m_meshRenderer; set => system.m_meshRenderer = value; }
        public bool useMeshColors { get => system.m_useMeshColors; set => system.m_useMeshColors = value; }
    }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// <summary>
    /// Rotation, scale and the capsule's direction are ignored here; Unity gives the world-space
    /// box of the transformed capsule.
    /// </summary>
    public Bounds bounds => new(transform.position + center, new Vector3(radius * 2f, height, radius * 2f));
}

public class AudioSource : Behaviour
{
    public float volume { get; set; } = 1f;
    public bool isPlaying { get; private set; }
    /// <summary>
    /// isPlaying stays true here once set, unlike Unity, where it turns false when the clip ends.
    /// </summary>
    public void Play() => isPlaying = true;
}
