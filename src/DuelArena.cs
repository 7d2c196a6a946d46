using UnityEngine;

/// <summary>Marker for duel-grounds areas (spawn points + kill height).</summary>
public class DuelArena : MonoBehaviour
{
    public Transform spawnA;
    public Transform spawnB;
    public string arenaName = "Arena";
    /// <summary>
    /// Kill height as world-space Y; the default is -20.
    /// </summary>
    public float killY = -20f;
}
