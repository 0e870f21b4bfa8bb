/*
 * Stand-in for the game's item database, recipes, items, status effects and effect lists, with
 * only the members this project calls. The host fills the database as the game does.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    /// <summary>Takes over the other database's items and recipes, as the game does on load.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_quality = 1;

        public class SharedData
        {
            public string m_name = "";
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public EffectList m_startEffects = new();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Creates each enabled effect at the position, under baseParent when given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new();
        foreach (EffectData effect in m_effectPrefabs)
            if (effect.m_enabled && effect.m_prefab != null)
                created.Add(Object.Instantiate(effect.m_prefab, basePos, baseRot, baseParent));
        return created.ToArray();
    }

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
