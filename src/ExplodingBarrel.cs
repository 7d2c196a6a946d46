/*
 * A destructible barrel whose intact/broken state lives on the server and is mirrored to every
 * client. Each barrel registers itself in a static list that SplashAt scans to detonate barrels
 * near a splash point. Explode hits nearby combatants and the ball and broadcasts the effects. It
 * then triggers Chain after 0.25 s, which splashes again to set off neighbours, and Respawn after
 * 15 s, which restores the barrel.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class ExplodingBarrel : NetworkBehaviour
{
    public static readonly List<ExplodingBarrel> All = new List<ExplodingBarrel>();
    readonly NetworkVariable<bool> intact = new NetworkVariable<bool>(true);
    Transform visual;
    Collider col;
    Combatant chainSource;

    void Awake()
    {
        All.Add(this);
        col = GetComponent<Collider>();
        var pw = PotionWorld.I;
        visual = new GameObject("BarrelVisual").transform;
        visual.SetParent(transform, false);
        var body = LowPoly.Cached("Barrel",
            () => LowPoly.Lathe(new[] { new Vector2(0f, 0f), new Vector2(0.38f, 0f), new Vector2(0.45f, 0.55f),
                                        new Vector2(0.38f, 1.1f), new Vector2(0f, 1.1f) }, 10));
        LowPoly.Part("Barrel", body, pw.Mat(new Color(0.85f, 0.2f, 0.15f)), visual, Vector3.zero, Vector3.one);
        LowPoly.Part("Band1", LowPoly.Cyl8, pw.Mat(new Color(0.25f, 0.2f, 0.2f)), visual,
            new Vector3(0f, 0.25f, 0f), new Vector3(0.45f, 0.06f, 0.45f));
        LowPoly.Part("Band2", LowPoly.Cyl8, pw.Mat(new Color(0.25f, 0.2f, 0.2f)), visual,
            new Vector3(0f, 0.8f, 0f), new Vector3(0.45f, 0.06f, 0.45f));
        LowPoly.Part("Skull", LowPoly.Gem, pw.Mat(new Color(1f, 0.95f, 0.8f), 0.5f), visual,
            new Vector3(0f, 0.55f, 0.44f), new Vector3(0.22f, 0.22f, 0.05f));
        LowPoly.Part("Fuse", LowPoly.Cyl8, pw.Mat(new Color(0.3f, 0.25f, 0.2f)), visual,
            new Vector3(0f, 1.1f, 0f), new Vector3(0.03f, 0.18f, 0.03f));
        LowPoly.Part("Spark", LowPoly.Gem, pw.Mat(new Color(1f, 0.7f, 0.2f), 3f), visual,
            new Vector3(0f, 1.3f, 0f), Vector3.one * 0.08f);
    }

    public override void OnDestroy()
    {
        All.Remove(this);
        base.OnDestroy();
    }

    public override void OnNetworkSpawn()
    {
        // Subscribing and then applying the current value lets clients that join late, when the
        // barrel is already broken, hide it at once and still follow later changes.
        intact.OnValueChanged += (_, on) => Apply(on);
        Apply(intact.Value);
    }

    void Apply(bool on)
    {
        if (visual != null) visual.gameObject.SetActive(on);
        if (col != null) col.enabled = on;
    }

    public static void SplashAt(Vector3 point, float radius, Combatant source)
    {
        // Iterates over a snapshot, so changes to the list during the loop cannot break
        // enumeration.
        foreach (var b in All.ToArray())
        {
            if (b == null || !b.IsServer || !b.intact.Value) continue;
            // Distance is measured to a point 0.5 above the barrel's base, and the radius is
            // padded by 0.6 for the barrel's size; a chain splash of 4.5 reaches barrels whose
            // centre is within 5.1.
            if (Vector3.Distance(b.transform.position + Vector3.up * 0.5f, point) < radius + 0.6f)
                b.Explode(source);
        }
    }

    void Explode(Combatant source)
    {
        // Setting intact false first means a neighbour's later chain splash skips this barrel, so
        // two barrels cannot keep detonating each other.
        if (!IsServer || !intact.Value) return;
        intact.Value = false;
        Vector3 boom = transform.position + Vector3.up * 0.6f;
        BoomRpc(boom);
        foreach (var c in Combatant.All.ToArray())
        {
            if (c.Dead || !c.IsSpawned) continue;
            Vector3 d = c.transform.position - boom;
            if (d.magnitude > 6f) continue;
            // Falloff runs from 1 at the centre to 0.4 at 6 m; at 3 m, fall is 0.7, giving 9.8
            // damage, 8.4 horizontal and 7.7 upward knockback.
            float fall = Mathf.Lerp(1f, 0.4f, d.magnitude / 6f);
            c.Damage(14f * fall, source);
            Vector3 flat = d; flat.y = 0f;
            // A target almost straight above or below the blast has no usable flat direction, so
            // it is thrown in a random one.
            c.Knockback((flat.sqrMagnitude > 0.01f ? flat.normalized : Random.onUnitSphere) * 12f * fall
                        + Vector3.up * 11f * fall, true);
        }
        // Every barrel blast also wobbles the ball; barrels near each
        // other chain-detonate.
        SoccerBall.Blast(boom, 6f, PotionType.MegaWobble);
        Invoke(nameof(Chain), 0.25f);
        Invoke(nameof(Respawn), 15f);
        // Chain reads this 0.25 s later, so kills from the chained barrels are credited to the
        // same source.
        chainSource = source;
    }

    void Chain()
    {
        SplashAt(transform.position + Vector3.up * 0.6f, 4.5f, chainSource);
    }

    void Respawn()
    {
        // Going back to true fires OnValueChanged, which shows the visual and enables the collider
        // again on all peers.
        if (IsServer) intact.Value = true;
    }

    /// <summary>
    /// Sent to everyone, including the host, because the effects are only cosmetic and run locally
    /// on each machine.
    /// </summary>
    [Rpc(SendTo.Everyone)]
    void BoomRpc(Vector3 p)
    {
        PotionWorld.I.SplashFX(p, PotionType.Fire);
        PotionWorld.I.Burst(p, new Color(1f, 0.55f, 0.15f), 50, 9f, 0.3f, 0.8f, 0.2f, true);
        SoundFX.Play(SoundFX.Boom, p);
        ScreenFX.ShakeAt(p, 0.7f, 18f);
    }
}
