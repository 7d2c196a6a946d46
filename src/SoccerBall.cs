using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

// Knock-Off's arena ball: a low-poly purple orb with bright patches and a cork, server-
// simulated rigidbody, carried by NetworkTransform, kicked by potion blasts
[RequireComponent(typeof(Rigidbody))]
public class SoccerBall : NetworkBehaviour
{
    public static SoccerBall I;
    public float Radius = 1.1f;
    Rigidbody rb;
    Transform visual;

    void Awake()
    {
        I = this;
        rb = GetComponent<Rigidbody>();
        var kit = PotionWorld.I;
        visual = new GameObject("BallVisual").transform;
        visual.SetParent(transform, false);
        // purple core orb
        LowPoly.Part("Orb", LowPoly.Ico(0.05f, 3), kit.Mat(new Color(0.55f, 0.35f, 0.95f), 0.6f), visual,
            Vector3.zero, Vector3.one * (Radius * 2f));
        // eight bright patches stipple the shell
        for (int i = 0; i < 8; i++)
        {
            Vector3 d = Quaternion.Euler(i * 47f, i * 83f, 0) * Vector3.forward;
            LowPoly.Part("Patch", LowPoly.Octa, kit.Mat(new Color(1f, 0.95f, 0.85f), 0.3f), visual,
                d * (Radius * 0.93f), new Vector3(0.45f, 0.45f, 0.12f), Quaternion.LookRotation(d));
        }
        // the cork sits on top and turns with the ball, so a kick reads as a spin
        LowPoly.Part("Cork", LowPoly.Cork, kit.Mat(new Color(0.55f, 0.38f, 0.22f), 0f), visual,
            Vector3.up * (Radius * 0.95f), Vector3.one * 3f);
    }

    public override void OnNetworkSpawn()
    {
        // Only the server simulates; clients just follow the networked transform.
        if (!IsServer) rb.isKinematic = true;
    }

    public void Kick(Vector3 velocityChange)
    {
        if (!IsServer) return;
        rb.AddForce(velocityChange, ForceMode.VelocityChange);
        // Sent to everyone, host included, so every peer hears and sees the kick.
        KickFxRpc(transform.position);
    }

    [Rpc(SendTo.Everyone)]
    void KickFxRpc(Vector3 p)
    {
        SoundFX.Play(SoundFX.Bonk, p, 0.8f);
        PotionWorld.I.Burst(p, new Color(0.8f, 0.7f, 1f), 10, 3f, 0.15f, 0.5f, 1f, true);
    }

    public void ResetTo(Vector3 pos)
    {
        if (!IsServer) return;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
        var nt = GetComponent<NetworkTransform>();
        // Teleport moves it without interpolating from the old position.
        if (nt != null) nt.Teleport(pos, Quaternion.identity, transform.localScale);
        else transform.position = pos;
    }

    // which goal the ball is currently in (0 = x+ goal, 1 = x- goal), -1 if not
    public int GoalCheck(Vector3 goal0, Vector3 goal1)
    {
        var p = transform.position;
        // goal1 is read only for x, so both goals must share goal0's z and height.
        if (Mathf.Abs(p.z - goal0.z) < 3.6f && p.y < goal0.y + 3.4f)
        {
            // The ball counts once it is 0.2 past the goal's x.
            if (p.x > goal0.x - 0.2f) return 0;
            if (p.x < goal1.x + 0.2f) return 1;
        }
        return -1;
    }

    // potion blasts call this to nudge the ball
    public static void Blast(Vector3 center, float radius, PotionType type)
    {
        if (I == null || !I.IsServer) return;
        var d = I.transform.position - center;
        if (d.magnitude > radius * 1.3f) return;
        // Vortex is negative and pulls the ball toward the blast; unlisted potions push at 6.
        float strength = type == PotionType.MegaWobble ? 20f : type == PotionType.Gust ? 16f : type == PotionType.Vortex ? -10f : 6f;
        // Flattened so the push is horizontal; a ball directly above or at the centre gets only
        // lift.
        d.y = 0;
        // The push falls from full at the centre to half at 1.3x the radius, and lift uses the
        // absolute strength, so a Vortex still lifts. A Gust at the edge gives 8 sideways and 5.6
        // up.
        I.Kick(d.normalized * strength * Mathf.Lerp(1f, 0.5f, d.magnitude / (radius * 1.3f)) + Vector3.up * Mathf.Abs(strength) * 0.35f);
    }
}
