// Stand-in for the game's mineable rocks: sectioned rocks, whole rocks, destructibles and their drop
// tables; only the owning peer rolls drops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public Vector3 m_point;
    public float m_damage = 25f;
}

[Serializable]
public class DropTable
{
    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    /// <summary>
    /// Rolls the chance, then m_dropMin..m_dropMax drops picked by weight (each entry at most once
    /// with m_oneOfEach), each a stack of m_stackMin..m_stackMax; one list entry per item.
    /// </summary>
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
            return result;
        var pool = new List<DropData>(m_drops);
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in pool)
                total += drop.m_weight;
            float pick = UnityEngine.Random.value * total;
            DropData chosen = pool[pool.Count - 1];
            foreach (DropData drop in pool)
            {
                pick -= drop.m_weight;
                if (pick <= 0f)
                {
                    chosen = drop;
                    break;
                }
            }
            if (m_oneOfEach)
                pool.Remove(chosen);
            int stack = UnityEngine.Random.Range(chosen.m_stackMin, chosen.m_stackMax + 1);
            for (int item = 0; item < stack; item++)
                result.Add(chosen.m_item);
        }
        return result;
    }

    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }
}

/// <summary>A rock of several sections; each section that breaks rolls the table where it was hit.</summary>
public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new();
    public int m_sections = 3;
    public float m_health = 50f;
    private float[] m_sectionHealth;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_sectionHealth = new float[m_sections];
        for (int i = 0; i < m_sections; i++)
            m_sectionHealth[i] = m_health;
    }

    /// <summary>A pickaxe hit on the first section still standing.</summary>
    public void Damage(HitData hit)
    {
        int area = Array.FindIndex(m_sectionHealth, health => health > 0f);
        if (area >= 0)
            DamageArea(area, hit);
        if (Array.TrueForAll(m_sectionHealth, health => health <= 0f))
            Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_sectionHealth[hitAreaIndex] <= 0f)
            return false;
        m_sectionHealth[hitAreaIndex] -= hit.m_damage;
        if (m_sectionHealth[hitAreaIndex] > 0f)
            return false;
        List<GameObject> drops = m_dropItems.GetDropList();
        ItemDrop.DropItems(drops, hit.m_point);
        return true;
    }
}

/// <summary>A whole rock: the hit that breaks it rolls the table where it was hit.</summary>
public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new();
    public float m_health = 50f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit) => RPC_Hit(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_health <= 0f)
            return;
        m_health -= hit.m_damage;
        if (m_health > 0f)
            return;
        List<GameObject> drops = m_dropItems.GetDropList();
        ItemDrop.DropItems(drops, hit.m_point);
        Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 50f;
    public GameObject m_spawnWhenDestroyed;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_health <= 0f)
            return;
        m_health -= hit.m_damage;
        if (m_health <= 0f)
            Destroy(hit);
    }

    /// <summary>Drops its loot, leaves what it spawns when destroyed, and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit)
    {
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops)
            drops.OnDestroyed();
        if (m_spawnWhenDestroyed)
            Instantiate(m_spawnWhenDestroyed, transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        List<GameObject> drops = m_dropWhenDestroyed.GetDropList();
        ItemDrop.DropItems(drops, transform.position);
    }
}
