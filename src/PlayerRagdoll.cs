using UnityEngine;

// ==========================================================================
// PlayerRagdoll — when something hits a player, they fly into the air as a
// flopping wizard ragdoll. They flail, hit the ground, lie there briefly,
// then the body comes back to the player.
//   Client-side and visual-only: the owner's transform follows the ragdoll
//   and the camera orbits its head while it is active.
// ==========================================================================
public class PlayerRagdoll : MonoBehaviour
{
    private WizardRagdoll doll;
    private PlayerNet pn;
    private Combatant me;
    private FirstPersonController fpc;
    private CharacterController cc;
    private Transform body;
    private Vector3 camLocalPos;
    private Vector3 camOffset;
    private float startTime;

    public bool Active => doll != null;

    private void Awake()
    {
        pn = GetComponent<PlayerNet>();
        me = GetComponent<Combatant>();
        fpc = GetComponent<FirstPersonController>();
        cc = GetComponent<CharacterController>();
        body = pn != null ? pn.body : null;
    }

    private bool Mine => me != null && me.IsSpawned && me.IsOwner;

    public void Launch(Vector3 velocity)
    {
        if (doll != null)                              // re-hit mid-flight: give it more push
        {
            foreach (Rigidbody r in doll.GetComponentsInChildren<Rigidbody>())
            {
                r.linearVelocity += velocity * 0.7f;
            }
            // Restarting the clock makes the 1.4 s, 2.5 s and 4 s stand-up limits count from the
            // latest hit, not the first.
            startTime = Time.time;
            return;
        }

        Color robe = pn != null ? pn.RobeColor : Color.magenta;
        Color hat = pn != null ? pn.HatColor : Color.yellow;
        doll = WizardRagdoll.Spawn(transform.position, transform.rotation, robe, hat, velocity, this);
        startTime = Time.time;
        if (body != null)
        {
            body.gameObject.SetActive(false);
        }

        if (Mine)
        {
            ScreenFX.Shake(0.5f);
            Profile.Count("ragdolled", 1);
            fpc.Ragdolled = true;
            // The controller stays off while LateUpdate moves the transform directly; StandUp
            // turns it back on.
            cc.enabled = false;
            camLocalPos = fpc.cameraRoot.localPosition;
            // The camera sits opposite the horizontal launch direction. For velocity (3, 5, 4):
            // away is (-3, 0, -4), normalized times 4 is (-2.4, 0, -3.2), plus 2.2 up gives (-2.4,
            // 2.2, -3.2). A near-vertical launch falls back to behind the player.
            Vector3 away = -new Vector3(velocity.x, 0.0f, velocity.z);
            if (away.sqrMagnitude < 0.1f)
            {
                away = -transform.forward;
            }

            camOffset = away.normalized * 4.0f + Vector3.up * 2.2f;
        }
    }

    private void LateUpdate()
    {
        if (doll == null)
        {
            return;
        }

        Vector3 torso = doll.Torso.position;

        if (Mine)
        {
            // keep the player's transform under the ragdoll, resting on the ground below it
            Vector3 probe = torso + Vector3.up * 0.3f;
            Vector3 feet = torso - Vector3.up * 0.6f;
            // Hits come back unordered, so they are sorted nearest first: the first other hit is the
            // highest ground under the torso.
            var hits = Physics.RaycastAll(probe, Vector3.down, 6.0f, ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                // Skip the doll's and the player's own colliders so the ray reports ground.
                if (h.collider.transform.IsChildOf(doll.transform) || h.collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                // Only the first other hit decides. Ground deeper than 1.2 m under the torso
                // leaves the feet at torso minus 0.6.
                if (h.point.y > feet.y - 0.6f)
                {
                    feet.y = Mathf.Max(feet.y, h.point.y);
                }

                break;
            }

            transform.position = feet;

            // orbit the camera around the ragdoll's head
            Transform camRoot = fpc.cameraRoot;
            Vector3 want = doll.Head.position + camOffset;
            // These blend factors scale with frame time, so the camera eases toward its target
            // rather than snapping.
            camRoot.position = Vector3.Lerp(camRoot.position, want, Time.deltaTime * 6.0f);
            camRoot.rotation = Quaternion.Slerp(camRoot.rotation,
                Quaternion.LookRotation(doll.Head.position - camRoot.position), Time.deltaTime * 10.0f);
        }

        float since = Time.time - startTime;
        bool landed = since > 1.4f && doll.Torso.linearVelocity.magnitude < 0.8f;
        // Stand up once settled after 1.4 s (torso under 0.8 m/s), after 4 s at most, or after 2.5
        // s for a dead player.
        if (landed || since > 4.0f || (me != null && me.Dead && since > 2.5f))
        {
            StandUp();
        }
    }

    // Restore the body and snap the camera back.
    public void StandUp()
    {
        if (doll == null)
        {
            return;
        }

        // Read the torso position before the doll is destroyed.
        Vector3 at = doll.Torso.position;

        Destroy(doll.gameObject);
        doll = null;
        if (body != null)
        {
            body.gameObject.SetActive(true);
        }

        PotionWorld.I.Burst(at, new Color(1.0f, 0.95f, 0.7f), 18, 2.5f, 0.12f, 0.6f, -0.2f, true);

        if (Mine)
        {
            // Living players are lifted 0.3 so the re-enabled controller starts above the spot the
            // ragdoll left.
            if (!me.Dead)
            {
                transform.position += Vector3.up * 0.3f;
            }

            cc.enabled = true;
            fpc.cameraRoot.localPosition = camLocalPos;
            fpc.cameraRoot.localRotation = Quaternion.identity;
            fpc.ResetMotion();
            fpc.Ragdolled = false;
        }
    }

    private void OnDisable()
    {
        // Disabling mid-flight still removes the doll and restores camera and controller; StandUp
        // does nothing with no doll.
        StandUp();
    }
}
