using UnityEngine;

// A swirling warp circle. Step near it (any player on any client — the
// destination move is applied to the LOCAL player) and you get zipped to the
// destination, with a flash + banner.
public class Portal : MonoBehaviour
{
    public Transform destination;
    public Transform swirl;
    public float radius = 1.4f;

    /// <summary>
    /// Static, so it is shared by every portal. Landing beside the destination portal can't send
    /// the player straight back for 2 s.
    /// </summary>
    private static float cooldownUntil;

    private void Update()
    {
        if (swirl != null)
        {
            swirl.Rotate(0, 0, 160 * Time.deltaTime);
        }

        Combatant me = Combatant.Local;
        if (me == null || me.Dead || destination == null || Time.time < cooldownUntil)
        {
            return;
        }

        // The point one unit above the player's position is tested in portal space. It must lie
        // within 0.8 of the portal plane and within radius of a centre 1.9 up.
        Vector3 local = transform.InverseTransformPoint(me.transform.position + Vector3.up);
        if (Mathf.Abs(local.z) < 0.8f && new Vector2(local.x, local.y - 1.9f).magnitude < radius)
        {
            cooldownUntil = Time.time + 2.0f;
            PlayerNet net = me.GetComponent<PlayerNet>();
            if (net != null)
            {
                net.TeleportTo(destination.position, destination.rotation);
            }

            PlayerHUD.ScreenTint(new Color(0.5f, 0.3f, 1f));
            PlayerHUD.Banner(destination.name, "", new Color(0.8f, 0.7f, 1f));
        }
    }
}
