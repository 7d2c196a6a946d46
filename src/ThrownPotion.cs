/*
 * Flies a thrown potion as a physics body and resolves its splash on impact. Launch builds the
 * bottle, collider, rigidbody and trail and ignores collisions with the thrower; the first
 * non-trigger collision calls Shatter, which plays the splash effect on every copy but applies
 * outcomes only on the authoritative one. A potion that hits nothing is removed after 8 s without
 * splashing.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class ThrownPotion : MonoBehaviour
{
    public PotionType type;
    public Combatant thrower;
    public bool authoritative;
    public float power = 1f;          // charge throw: strength and splash radius scale
    float spawnTime;
    bool done;

    public static ThrownPotion Launch(PotionType type, Combatant thrower, Vector3 pos, Vector3 velocity, bool authoritative, float power = 1f)
    {
        var go = new GameObject("ThrownPotion_" + type);
        go.transform.position = pos;
        var bottle = PotionWorld.I.MakeBottle(type, go.transform);
        bottle.transform.localPosition = new Vector3(0, -0.2f, 0);
        // The root scale also shrinks the collider, so its 0.4 radius becomes 0.18 in world units.
        go.transform.localScale = Vector3.one * 0.45f;

        var col = go.AddComponent<SphereCollider>();
        col.radius = 0.4f;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 0.3f;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.linearVelocity = velocity;
        rb.angularVelocity = Random.onUnitSphere * 12f;

        var ptn = PotionLibrary.Get(type);
        Color tint = ptn != null ? ptn.color : Color.white;
        var tr = go.AddComponent<TrailRenderer>();
        tr.time = 0.35f; tr.startWidth = 0.16f; tr.endWidth = 0f; tr.minVertexDistance = 0.1f;
        tr.sharedMaterial = PotionWorld.I.particleMaterial;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.Lerp(tint, Color.white, 0.3f), 0f), new GradientColorKey(tint, 1f) },
                     new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
        tr.colorGradient = grad;
        tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var tp = go.AddComponent<ThrownPotion>();
        tp.type = type;
        tp.thrower = thrower;
        tp.authoritative = authoritative;
        tp.power = power;
        if (power >= 1.45f)
            PotionWorld.I.Emitter(go.transform, Vector3.zero, new Color(1f, 0.85f, 0.3f),
                40f, 0.3f, 0.06f, 0.5f, 0.0f, 0.1f);   // sparkling charged ball

        tp.spawnTime = Time.time;
        SoundFX.Play(SoundFX.Whoosh, pos, 0.6f);
        // Without this the bottle would collide with the thrower's own body on release and shatter
        // in their hand.
        if (thrower != null)
            foreach (var c in thrower.GetComponentsInChildren<Collider>())
                Physics.IgnoreCollision(col, c);
        return tp;
    }

    void Update()
    {
        if (Time.time - spawnTime > 8f) Destroy(gameObject);
    }

    void OnCollisionEnter(Collision c)
    {
        // done keeps a further contact before Destroy completes from splashing twice; trigger
        // volumes never break the bottle.
        if (done || c.collider.isTrigger) return;
        Shatter(c.contacts.Length > 0 ? c.contacts[0].point : transform.position);
    }

    void Shatter(Vector3 point)
    {
        done = true;
        if (Lobby.AutoTestOn) Debug.Log("AUTOTEST potion " + type + " shattered at " + point + " authoritative=" + authoritative);
        PotionWorld.I.SplashFX(point, type);
        if (!authoritative) { Destroy(gameObject); return; }   // the authority decides outcome
        // Teleport moves the thrower to just above the impact and affects no one else; with no
        // thrower the bottle only breaks.
        if (type == PotionType.Teleport)
        {
            if (thrower != null) thrower.TeleportTo(point + Vector3.up * 0.3f);
            Destroy(gameObject);
            return;
        }
        // Chaos rolls a random potion on the authority and has the thrower play that potion's
        // effect when it differs.
        PotionType applied = type == PotionType.Chaos ? PotionLibrary.RandomPotion() : type;
        if (applied != type && thrower != null) thrower.PlayFx(applied, point);
        // Charge widens the splash by 60% of the power above 1: power 1.5 gives 1.3 times the base
        // radius.
        float radius = PotionLibrary.RadiusFor(applied) * (1f + (power - 1f) * 0.6f);
        foreach (var target in Combatant.All.ToArray())
        {
            if (target.Dead) continue;
            // a bot is never caught in its own splash; players are
            if (target == thrower && target.bot != null) continue;
            float dist = Vector3.Distance(target.transform.position + Vector3.up * 0.9f, point);
            if (dist > radius) continue;
            // Strength falls from 1 at the centre to 0.5 at the edge, then is multiplied by power:
            // halfway out of a power 1.5 splash gives 0.75 × 1.5 = 1.125.
            float scale = Mathf.Lerp(1f, 0.5f, dist / radius);   // closer = stronger
            PotionLibrary.Splash(applied, target, point, scale * power, thrower);
            // A player thrower can be caught by their own splash, but that never counts for
            // HitConfirmed or OnPotionHit.
            if (thrower != null && target != thrower) thrower.HitConfirmed();
            if (PartyManager.I != null && target != thrower) PartyManager.I.OnPotionHit(thrower, target);
        }
        // Props react to the same widened radius after the combatants.
        SoccerBall.Blast(point, radius, applied);
        ExplodingBarrel.SplashAt(point, radius, thrower);
        Destroy(gameObject);
    }
}
