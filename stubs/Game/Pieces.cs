// Stand-in for the game's build pieces, their effects and lights, and the mist-clearing Demister
// with the Wisplight's equip status effect.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public List<Piece> m_blockingPieces = new();
    public CraftingStation m_craftingStation;
    public bool m_isUpgrade;
    public bool m_groundOnly;
    public bool m_groundPiece;
    /// <summary>Placing needs ground where vegetation grows (the Cultivator's ghost).</summary>
    public bool m_vegetationGroundOnly;
    public EffectList m_placeEffect = new();
    /// <summary>When set, a destroyed piece's refund falls as one pile per item instead of single items.</summary>
    public GameObject m_destroyedLootPrefab;
    private ZNetView m_nview;
    private long m_creator;
    private int m_myListIndex = -1;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public void SetCreator(long creator) => m_creator = creator;
    public bool IsPlacedByPlayer() => m_creator != 0;

    /// <summary>Refunds each recoverable requirement where the piece stood.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropResources()
    {
        Vector3 point = transform.position;
        foreach (Requirement requirement in m_resources)
        {
            if (!requirement.m_recover || !requirement.m_resItem)
                continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(requirement.m_resItem.name);
            int amount = requirement.m_amount;
            if (m_destroyedLootPrefab)
                ItemDrop.Drop(prefab, amount, point);
            else
                for (int i = 0; i < amount; i++)
                    ItemDrop.Drop(prefab, 1, point);
        }
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_hitEffect = new();
    public EffectList m_destroyedEffect = new();
    public EffectList m_switchEffect = new();

    /// <summary>Breaks the piece: its resources are refunded and it is removed.</summary>
    public void Remove()
    {
        GetComponent<Piece>()?.DropResources();
        Destroy(gameObject);
    }
}

/// <summary>Drives its light from the intensity the light had when it started.</summary>
public class LightFlicker : MonoBehaviour
{
    private float m_baseIntensity = 1f;
    private Light m_light;

    private void Start()
    {
        m_light = GetComponent<Light>();
        m_baseIntensity = m_light.intensity;
    }

    private void Update() => m_light.intensity = m_baseIntensity;
}

/// <summary>Clears mist within its force field's end range.</summary>
public class Demister : MonoBehaviour
{
    public static readonly List<Demister> m_instances = new();
    public ParticleSystemForceField m_forceField;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_forceField = GetComponent<ParticleSystemForceField>();
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);
}

public class StatusEffect : ScriptableObject
{
    public Player m_character;
    public virtual void Setup(Player character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) { }
    public virtual void Stop() { }
}

/// <summary>The Wisplight's equip effect: keeps a mist ball (a Demister) beside its wearer.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public Vector3 m_offset = new(0.5f, 2f, 0f);
    private GameObject m_ballInstance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        Vector3 point = m_character.transform.position + m_offset;
        if (!m_ballInstance)
            m_ballInstance = Instantiate(m_ballPrefab, point, Quaternion.identity);
        m_ballInstance.transform.position = point;
    }

    public override void Stop()
    {
        if (m_ballInstance)
            Destroy(m_ballInstance);
    }
}
