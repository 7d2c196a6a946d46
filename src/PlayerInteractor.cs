using UnityEngine;

/// <summary>
/// Finds the interactable the player is looking at and lets them interact.
/// Drive with CurrentPrompt from your HUD to show e.g. "[E] Take vial".
/// Expects IInteractable components on or above the object's collider.
/// </summary>
public class PlayerInteractor : MonoBehaviour
{
    public float range = 3.2f;
    PlayerInventory inv;
    Transform cam;
    Combatant combatant;
    public string CurrentPrompt { get; private set; }

    void Awake()
    {
        inv = GetComponent<PlayerInventory>();
        combatant = GetComponent<Combatant>();
        cam = GetComponent<FirstPersonController>().cameraRoot;
    }

    void Update()
    {
        // Cleared first so that every early return leaves the HUD with no prompt.
        CurrentPrompt = null;
        if (FirstPersonController.MenuOpen || (combatant && combatant.Dead)) return;
        if (GetComponent<FirstPersonController>().Ragdolled) return;

        IInteractable target = null;
        float best = float.MaxValue;
        // Hits come back unordered, so the loop keeps the nearest one. Trigger colliders count
        // too.
        var hits = Physics.SphereCastAll(cam.position, 0.25f, cam.forward, range, ~0, QueryTriggerInteraction.Collide);
        foreach (var h in hits)
        {
            // Skip the player's own colliders.
            if (h.collider.transform.IsChildOf(transform)) continue;
            var it = h.collider.GetComponentInParent<IInteractable>();
            if (it == null) continue;
            if (h.distance < best) { best = h.distance; target = it; }
        }
        if (target == null) return;

        CurrentPrompt = target.Prompt(inv);
        if (Spectator.Active) { CurrentPrompt = null; return; }  // dead men don't open chests
        // A null prompt blocks use. The pad button counts only while the cursor is locked, but E
        // always counts.
        if (CurrentPrompt != null && (Input.GetKeyDown(KeyCode.E) || (Pad.InteractDown && Cursor.lockState == CursorLockMode.Locked)))
            target.Interact(inv);
    }
}
