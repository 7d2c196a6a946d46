/*
 * Flies a spell projectile that each copy simulates locally: Launch builds the visible bolt and
 * sets its speed and drop, Update sweeps it forward each frame until it touches something or
 * outlives its lifetime, and Explode plays the impact effects on every copy but applies damage,
 * burning and knockback only where the bolt was launched as authoritative.
 */
using UnityEngine;

/// A spell projectile. On hit at the authority, spells do damage/effects.
public class SpellBolt : MonoBehaviour
{
    Spell spell;
    Combatant caster;
    bool authoritative;
    Vector3 velocity;
    float gravity, born;
    bool done;

    public static void Launch(Spell spell, Combatant caster, Vector3 pos, Vector3 dir, bool authoritative)
    {
        var info = SpellBook.Get(spell);
        var go = new GameObject("Spell_" + spell);
        go.transform.position = pos;
        var sb = go.AddComponent<SpellBolt>();
        sb.spell = spell; sb.caster = caster; sb.authoritative = authoritative;
        sb.born = Time.time;
        // Fireball and Meteor count as arc spells, with a bigger core, trail and light and a
        // whoosh instead of a zap. Meteor flies at 30 m/s, Fireball at 24 and everything else at
        // 42, and only Fireball drops, at 4 m/s².
        bool arc = spell == Spell.Fireball || spell == Spell.Meteor;
        bool meteor = spell == Spell.Meteor;
        sb.velocity = dir.normalized * (meteor ? 30f : arc ? 24f : 42f);
        sb.gravity = meteor ? 0f : arc ? 4f : 0f;

        var pw = PotionWorld.I;
        LowPoly.Part("Core", LowPoly.Gem, pw.Mat(info.color, 3f), go.transform, Vector3.zero, Vector3.one * (meteor ? 1.3f : arc ? 0.38f : 0.18f));
        if (meteor) LowPoly.Part("Rock", LowPoly.Ico(0.3f, 5), pw.Mat(new Color(0.2f, 0.15f, 0.15f), 0f), go.transform, Vector3.zero, Vector3.one * 1.1f);
        LowPoly.Part("Glow", LowPoly.Gem, pw.Mat(Color.Lerp(info.color, Color.white, 0.6f), 3f), go.transform, Vector3.zero, Vector3.one * (arc ? 0.22f : 0.1f));
        var tr = go.AddComponent<TrailRenderer>();
        tr.time = arc ? 0.4f : 0.18f; tr.startWidth = arc ? 0.35f : 0.16f; tr.endWidth = 0;
        tr.sharedMaterial = pw.particleMaterial;
        var grad = new Gradient();
        grad.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(info.color, 1) },
                     new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
        tr.colorGradient = grad;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point; l.color = info.color; l.range = arc ? 6 : 3.5f; l.intensity = arc ? 3f : 2f;
        SoundFX.Play(arc ? SoundFX.Whoosh : SoundFX.Zap, pos, 0.7f);
    }

    void Update()
    {
        if (done) return;
        float dt = Time.deltaTime;
        velocity += Vector3.down * gravity * dt;
        Vector3 step = velocity * dt;
        transform.Rotate(Random.insideUnitSphere * 720f * dt);
        // Sweeping along this frame's step keeps a 42 m/s bolt from skipping through thin
        // colliders between frames. Hits come back unordered, so the nearest is taken first.
        var hits = Physics.SphereCastAll(transform.position, 0.2f, step.normalized, step.magnitude, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (var hit in hits)
        {
            // The caster's own colliders are skipped so a bolt fired from beside the caster
            // doesn't burst on launch; the nearest hit past them wins, and Explode gets a
            // Combatant only when the hit collider sits under one.
            if (caster != null && hit.collider.transform.IsChildOf(caster.transform)) continue;
            Explode(hit.point, hit.collider.GetComponentInParent<Combatant>());
            return;
        }
        transform.position += step;
        // A Meteor that hits nothing bursts in place after 4 s and anything else after 3 s, with
        // no direct target.
        if (Time.time - born > (spell == Spell.Meteor ? 4f : 3f)) Explode(transform.position, null);
    }

    void Explode(Vector3 point, Combatant direct)
    {
        done = true;
        var info = SpellBook.Get(spell);
        var pw = PotionWorld.I;
        if (spell == Spell.Meteor)
        {
            pw.Burst(point, new Color(1f, 0.45f, 0.1f), 140, 14f, 0.5f, 1.2f, 0.3f);
            pw.Burst(point, new Color(0.25f, 0.2f, 0.2f), 60, 6f, 0.9f, 2f, -0.15f);
            SoundFX.Play(SoundFX.Boom, point, 1f);
            ScreenFX.ShakeAt(point, 1f, 30f);
        }
        else if (spell == Spell.Fireball)
        {
            pw.Burst(point, new Color(1f, 0.5f, 0.15f), 70, 8f, 0.3f, 0.9f, -0.3f);
            pw.Burst(point, new Color(0.3f, 0.25f, 0.25f), 30, 3f, 0.5f, 1.4f, -0.2f);
            SoundFX.Play(SoundFX.Boom, point, 1f);
            ScreenFX.ShakeAt(point, 0.6f, 16f);
        }
        else
        {
            pw.Burst(point, info.color, 25, 4f, 0.1f, 0.4f);
            SoundFX.Play(SoundFX.Hit, point, 0.6f);
        }

        // The effects above play on every copy; gameplay outcomes happen only on the authoritative
        // copy, and only Zap, Meteor and Fireball have any here.
        if (authoritative)
        {
            // Zap deals a flat 12 to the directly hit Combatant, never to its own caster or to
            // someone already dead.
            if (spell == Spell.Zap && direct != null && direct != caster && !direct.Dead)
            { direct.Damage(12f, caster); caster?.HitConfirmed(); }
            if (spell == Spell.Meteor)
                foreach (var t in Combatant.All.ToArray())
                {
                    // Meteor hits every living spawned Combatant within 5.5 m of the point,
                    // measured from 0.9 m above their feet, the caster included, though self-hits
                    // don't call HitConfirmed; the loop walks a copied array.
                    if (t.Dead || !t.IsSpawned) continue;
                    float d = Vector3.Distance(t.transform.position + Vector3.up * 0.9f, point);
                    if (d > 5.5f) continue;
                    // Linear falloff from full strength at the centre to 40% at the edge: at 2.75
                    // m the scale is 0.7, giving 21 damage and a push of 7 m/s outward plus 6.3
                    // up.
                    float scale = Mathf.Lerp(1f, 0.4f, d / 5.5f);
                    t.Damage(30f * scale, caster);
                    t.AddEffect(EffectType.Burn, 3f);
                    // Flattening the offset keeps the outward push horizontal; a target exactly at
                    // the point gets only the upward part.
                    Vector3 away = t.transform.position - point; away.y = 0;
                    t.Knockback(away.normalized * 10f * scale + Vector3.up * 9f * scale, true);
                    if (t != caster) caster?.HitConfirmed();
                }
            if (spell == Spell.Fireball)
            {
                foreach (var t in Combatant.All.ToArray())
                {
                    if (t.Dead || !t.IsSpawned) continue;
                    float d = Vector3.Distance(t.transform.position + Vector3.up * 0.9f, point);
                    // Same shape as Meteor with a 3.2 m radius, 18 base damage and half the
                    // knockback, passed with false: at 1.6 m the scale is 0.7, so 12.6 damage.
                    if (d > 3.2f) continue;
                    float scale = Mathf.Lerp(1f, 0.4f, d / 3.2f);
                    t.Damage(18f * scale, caster);
                    t.AddEffect(EffectType.Burn, 3f);
                    Vector3 away = t.transform.position - point; away.y = 0;
                    t.Knockback(away.normalized * 5f * scale + Vector3.up * 4f * scale, false);
                    if (t != caster) caster?.HitConfirmed();
                }
            }
        }
        Destroy(gameObject);
    }
}
