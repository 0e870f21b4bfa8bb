/*
 * Stand-in for the game's characters, player, summoning ability, spawn counting, camera shaker
 * and sound effect, with only the members this project calls. Health lives in the character's
 * network data, as in the game.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    static readonly List<Character> Characters = new();
    public float m_health = 100f;
    protected ZNetView m_nview;
    CapsuleCollider m_collider;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<CapsuleCollider>();
        Characters.Add(this);
        SetupMaxHealth();
    }

    void OnDestroy() => Characters.Remove(this);

    public static List<Character> GetAllCharacters() => Characters;

    /// <summary>The owner sets the prefab's health as the maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            SetMaxHealth(m_health);
    }

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health)
            SetHealth(health);
    }

    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public CapsuleCollider GetCollider() => m_collider;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public readonly Dictionary<Skills.SkillType, float> m_skillRaises = new();
    public string m_lastMessage;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) =>
        m_skillRaises[skill] = m_skillRaises.GetValueOrDefault(skill) + value;

    /// <summary>
    /// This stub only stores the text and ignores the message type, whereas the game's
    /// Player.Message shows the text on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;
}

public class Skills
{
    public enum SkillType { None, BloodMagic = 10 }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 3;
    public string m_maxSummonReached = "$hud_maxsummonsreached";
    Character m_owner;
    ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    /// <summary>Waits a frame, then summons each prefab while fewer than m_maxSpawned live.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Spawn()
    {
        foreach (GameObject prefab in m_spawnPrefab)
        {
            yield return null;
            if (SpawnSystem.GetNrOfInstances(prefab, transform.position, 0f, false, false) >= m_maxSpawned)
            {
                if (m_owner is Player player)
                    player.Message(MessageHud.MessageType.Center, m_maxSummonReached);
                break;
            }
            Instantiate(prefab, transform.position, Quaternion.identity);
        }
        Destroy(gameObject);
    }
}

public static class SpawnSystem
{
    /// <summary>Counts live characters of the prefab; a maxRange of 0 counts them all.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly)
    {
        int count = 0;
        // The eventCreaturesOnly and procreationOnly arguments are ignored here, though in the
        // game they narrow the count.
        foreach (Character character in Character.GetAllCharacters())
        {
            Vector3 offset = character.transform.position - center;
            if ((character.name == prefab.name || character.name == prefab.name + "(Clone)") &&
                (maxRange <= 0f || offset.x * offset.x + offset.y * offset.y + offset.z * offset.z <= maxRange * maxRange))
                count++;
        }
        return count;
    }
}

public class CamShaker : MonoBehaviour
{
    public bool m_shakeStarted;

    /// <summary>
    /// Start only sets a flag in this stub, where the game's camera shaker shakes the camera.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => m_shakeStarted = true;
}

/// <summary>Plays its audio source on wake and keeps it at the base volume every frame.</summary>
public class ZSFX : MonoBehaviour
{
    public float m_baseVolume = 1f;
    AudioSource m_audioSource;

    void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        Play();
    }

    void Update() => CustomUpdate(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        m_audioSource.volume = m_baseVolume;
        m_audioSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float dt)
    {
        if (m_audioSource.isPlaying)
            m_audioSource.volume = m_baseVolume;
    }
}
