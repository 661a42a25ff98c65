// Stand-in for Valheim's ZoneSystem (flat ground at height 0) and Heightmap (marks terrain colliders) (not the game's code).
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    // Stubs-only: the height of the flat world's ground.
    public float m_groundHeight;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }
}

// On the terrain object; a ray hit whose collider sits under one counts as ground.
public class Heightmap : MonoBehaviour { }
