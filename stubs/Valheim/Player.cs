// Stand-in for Valheim's Character/Humanoid/Player: the local player with an inventory, a hover object, on-screen
// messages (printed to the console) and build placement: a ghost of the chosen piece put where the aim ray lands,
// judged by the piece's placement rules (not the game's code).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public virtual bool IsPlayer() => false;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation,
        WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits,
    }

    public static Player m_localPlayer;

    public PieceTable m_buildPieces;

    private long m_playerID = 1L;
    private GameObject m_hovering;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private int m_placeRayMask;
    private List<Piece> m_availablePieces = new List<Piece>();

    // Stubs-only placement input: the aim ray (the game's camera ray) and the turn.
    private Vector3 m_aimOrigin;
    private Vector3 m_aimDirection = Vector3.down;
    private float m_placeYaw;
    private bool m_aimSet;

    private void Awake()
    {
        m_name = "Player";
        if (!m_localPlayer) m_localPlayer = this;
        m_placeRayMask = Mask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        if (m_placementGhost) Object.Destroy(m_placementGhost);
    }

    private void Update()
    {
        if (m_placementGhost) UpdatePlacementGhost(false);
    }

    // The layers by name; every layer when none of the names is known.
    private static int Mask(params string[] names)
    {
        int mask = 0;
        foreach (string n in names) { int layer = LayerMask.NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
        return mask != 0 ? mask : ~0;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public GameObject GetHoverObject() => m_hovering;

    // Stubs-only: what the crosshair is on.
    public void SetHoverObject(GameObject hover) => m_hovering = hover;

    // Shown on screen in the game; printed here.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string text = Localization.instance.Localize(msg) + (amount > 0 ? " x" + amount : "");
        System.Console.WriteLine("[" + type + "] " + text);
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The pieces of the build table that can be chosen (all of them here: no resource or station checks).
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (!m_buildPieces) return;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (piece) m_availablePieces.Add(piece);
        }
    }

    // ---- placement (stubs-only entry points; the judging is the game's UpdatePlacementGhost) ----

    public GameObject PlacementGhost => m_placementGhost;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    // Chooses the piece to place (null puts the hammer away), making its ghost: a copy named as the prefab,
    // without a ZDO.
    public void SetSelectedPiece(GameObject prefab)
    {
        if (m_placementGhost) Object.DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
        if (!prefab) return;
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Object.Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = prefab.name;
        foreach (ZNetView view in m_placementGhost.GetComponentsInChildren<ZNetView>(true)) view.SkipInit();
        int ghost = LayerMask.NameToLayer("ghost");
        if (ghost >= 0) foreach (Transform t in m_placementGhost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ghost;
    }

    // Aims the placement ray (the game's camera ray) and turns the piece about the vertical.
    public void AimPlacement(Vector3 origin, Vector3 direction, float yaw)
    {
        m_aimOrigin = origin;
        m_aimDirection = direction.normalized;
        m_placeYaw = yaw;
        m_aimSet = true;
    }

    // Aims straight down at (x, z) from high above.
    public void AimPlacementAt(Vector3 point, float yaw) => AimPlacement(point + Vector3.up * 50f, Vector3.down, yaw);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        if (!m_aimSet || !PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out bool ground))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            SetPlacementGhostValid(false);
            return;
        }
        if (!m_placementGhost.activeSelf) m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeYaw, 0f);
        m_placementStatus = PlacementStatus.Valid;
        if (piece)
        {
            if ((piece.m_groundPiece || piece.m_groundOnly) && !ground) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_notOnWood && hitPiece && hitPiece.GetComponent<WearNTear>() is WearNTear w && w
                && (w.m_materialType == WearNTear.MaterialType.Wood || w.m_materialType == WearNTear.MaterialType.HardWood))
                m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_notOnTiltingSurface && normal.y < 0.8f) m_placementStatus = PlacementStatus.Invalid;
            if (piece.m_notOnFloor && normal.y > 0.8f) m_placementStatus = PlacementStatus.Invalid;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        Piece piece = m_placementGhost ? m_placementGhost.GetComponent<Piece>() : null;
        if (piece) piece.SetInvalidPlacementHeightlight(!valid);
    }

    // The nearest of: a collider on the placement layers (not the ghost), and the flat ground. ground is true for
    // the ground and for colliders under a Heightmap.
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out bool ground)
    {
        point = Vector3.zero; normal = Vector3.up; hitPiece = null; ground = false;
        float best = 100f;
        bool found = false;
        foreach (RaycastHit hit in Physics.RaycastAll(m_aimOrigin, m_aimDirection, best, m_placeRayMask, QueryTriggerInteraction.Ignore))
        {
            if (!hit.collider || hit.collider.transform.IsChildOf(m_placementGhost.transform) || hit.distance >= best) continue;
            best = hit.distance;
            point = hit.point;
            normal = hit.normal;
            hitPiece = hit.collider.GetComponentInParent<Piece>();
            ground = hit.collider.GetComponentInParent<Heightmap>();
            found = true;
        }
        if (ZoneSystem.instance && m_aimDirection.y < 0f)
        {
            float t = (ZoneSystem.instance.GetGroundHeight(m_aimOrigin) - m_aimOrigin.y) / m_aimDirection.y;
            if (t >= 0f && t < best)
            {
                point = m_aimOrigin + m_aimDirection * t;
                normal = Vector3.up;
                hitPiece = null;
                ground = true;
                found = true;
            }
        }
        return found;
    }
}
