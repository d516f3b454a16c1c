// Stand-in for the game's local player: inventory, the utility item and its status effect, the
// build table with its placement ghost, and placing pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private GameObject m_placementGhost;
    private bool m_placementValid;
    private PieceTable m_buildPieces;
    private readonly List<Piece> m_availablePieces = new();
    private ItemDrop.ItemData m_utilityItem;
    private readonly Inventory m_inventory = new();
    private readonly List<StatusEffect> m_statusEffects = new();
    private GameObject m_ghostRoot;
    private GameObject m_placedPiece;

    private void Awake()
    {
        // Ghosts live under an inactive root, so none of their behaviours wake.
        m_ghostRoot = new GameObject("PlacementGhosts");
        m_ghostRoot.SetActive(false);
    }

    private void Update()
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
            effect.UpdateStatusEffect(Time.deltaTime);
    }

    private void OnDestroy()
    {
        foreach (StatusEffect effect in m_statusEffects)
            effect.Stop();
        Destroy(m_ghostRoot);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public Inventory GetInventory() => m_inventory;
    public List<Piece> GetBuildPieces() => m_availablePieces;

    /// <summary>Equips a utility item: the previous one's effect stops, and the new one's starts.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.SharedData.ItemType.Utility)
            return false;
        if (m_utilityItem != null)
            m_utilityItem.m_equipped = false;
        foreach (StatusEffect effect in m_statusEffects)
            effect.Stop();
        m_statusEffects.Clear();
        m_utilityItem = item;
        item.m_equipped = true;
        if (item.m_shared.m_equipStatusEffect)
        {
            StatusEffect effect = Instantiate(item.m_shared.m_equipStatusEffect);
            effect.Setup(this);
            m_statusEffects.Add(effect);
        }
        return true;
    }

    /// <summary>Takes a tool's build table into the hand, as equipping the Hammer or Cultivator does.</summary>
    public void SetBuildTable(PieceTable table)
    {
        m_buildPieces = table;
        UpdateAvailablePiecesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (!m_buildPieces)
            return;
        foreach (GameObject prefab in m_buildPieces.m_pieces)
        {
            Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece && piece.m_enabled)
                m_availablePieces.Add(piece);
        }
    }

    /// <summary>Shows the piece's ghost at the point and tells whether it may be placed there.</summary>
    public bool ShowGhost(Piece piece, Vector3 point)
    {
        if (m_placementGhost)
            Destroy(m_placementGhost);
        m_placementGhost = Instantiate(piece.gameObject, m_ghostRoot.transform, false);
        m_placementGhost.transform.position = point;
        UpdatePlacementGhost(false);
        return m_placementValid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        m_placementValid = m_placementGhost;
        if (!m_placementValid)
            return;
        Vector3 point = m_placementGhost.transform.position;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        Heightmap ground = Heightmap.FindHeightmap(point);
        if (piece && piece.m_vegetationGroundOnly)
            m_placementValid = ground && ground.GetVegetationMask(point) >= 0.25f;
    }

    /// <summary>Places the piece where its ghost is shown, when the ghost allows it; null when refused.</summary>
    public GameObject PlaceGhost(Piece piece) =>
        m_placementGhost && m_placementValid && TryPlacePiece(piece) ? m_placedPiece : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        m_placedPiece = Instantiate(piece.gameObject, m_placementGhost.transform.position, Quaternion.identity);
        Piece made = m_placedPiece.GetComponent<Piece>();
        if (made)
            made.SetCreator(1L);
        return true;
    }
}
