/*
 * Party-mode visuals driven entirely through static calls: a floating fire bottle that marks
 * whichever networked object currently holds the "hot potion", a two-layer fire ring drawn with
 * line renderers, and team markers hovering over networked objects. One lazily created
 * MonoBehaviour holds all the state. The static setters only store values and build objects on
 * first use, and its Update animates the bottle and ring each frame from those fields. Targets are
 * looked up by network object id in the Netcode spawn manager, so an id that isn't spawned locally
 * is treated as no target. Team markers move themselves through FollowTarget and are destroyed
 * once their target is gone.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public static class VecExt
{
    /// <summary>
    /// Drops the vertical component, so (3, 5, -2) becomes (3, 0, -2).
    /// </summary>
    public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0, v.z);
}

public class PartyVisuals : MonoBehaviour
{
    /// <summary>
    /// Backing field for I. ClearTeams reads it directly so that clearing never creates the object.
    /// </summary>
    static PartyVisuals inst;

    readonly Dictionary<ulong, Transform> marks = new Dictionary<ulong, Transform>();

    Transform bomb, bombTarget;
    float bombSince, nextBeep;
    LineRenderer ring, innerRing;
    Vector3 ringCenter;
    float ringRadius, ringShown;

    /// <summary>
    /// Creates the hidden host GameObject on first access, so every setter works without any scene
    /// setup.
    /// </summary>
    static PartyVisuals I
    {
        get
        {
            if (inst == null) inst = new GameObject("PartyVisuals").AddComponent<PartyVisuals>();
            return inst;
        }
    }

    /// <summary>
    /// Returns null when there is no NetworkManager, no spawn manager, or no spawned object with
    /// this id.
    /// </summary>
    static Transform FindObject(ulong id)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.SpawnManager == null) return null;
        if (!nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return null;
        return obj.transform;
    }

    /// <summary>
    /// ulong.MaxValue means nobody holds the potion, and so does an id that can't be found; both
    /// hide the bottle. bombSince resets on every pass, which restarts the beep speed-up and pulse
    /// rate in Update. The bottle and its emitter are built once and then reused.
    /// </summary>
    public static void SetBomb(ulong objectId, ulong ownerClient)
    {
        var p = I;
        p.bombTarget = objectId == ulong.MaxValue ? null : FindObject(objectId);
        p.bombSince = Time.time;
        if (p.bombTarget == null)
        {
            if (p.bomb != null) p.bomb.gameObject.SetActive(false);
            return;
        }
        if (p.bomb == null)
        {
            p.bomb = new GameObject("HotPotion").transform;
            var bottle = PotionWorld.I.MakeBottle(PotionType.Fire, p.bomb);
            bottle.transform.localScale = Vector3.one * 0.9f;
            PotionWorld.I.Emitter(p.bomb, new Vector3(0, 0.95f, 0), new Color(1f, 0.75f, 0.3f), 40, 0.25f, 0.07f, 0.4f, -1f, 0.08f);
        }
        p.bomb.gameObject.SetActive(true);
        SoundFX.Play(SoundFX.Pickup, p.bombTarget.position, 0.9f);
        var nm = NetworkManager.Singleton;
        // Only the client that now owns the potion gets the announcement and the rumble; everyone
        // else just hears the pickup sound.
        if (nm != null && ownerClient == nm.LocalClientId)
        {
            PlayerHUD.Announce("YOU HAVE THE HOT POTION!", new Color(1f, 0.45f, 0.2f));
            Pad.Rumble(0.5f, 0.8f, 0.4f);
        }
    }

    /// <summary>
    /// The sign of radius matters in Update: positive gives a wobbling ring with sparks, negative a
    /// calm ring, and a magnitude of 0.01 or less hides it. The line renderers are created on the
    /// first call only.
    /// </summary>
    public static void SetRing(Vector3 center, float radius)
    {
        var p = I;
        p.ringCenter = center;
        p.ringRadius = radius;
        if (p.ring == null)
        {
            p.ring = MakeLine("FireRing", new Color(1f, 0.4f, 0.1f), 0.5f);
            p.innerRing = MakeLine("FireRingInner", new Color(1f, 0.85f, 0.3f), 0.18f);
        }
    }

    static LineRenderer MakeLine(string name, Color c, float width)
    {
        var l = new GameObject(name).AddComponent<LineRenderer>();
        // Update writes exactly 64 points per ring, so this count and that loop must match.
        l.positionCount = 64;
        l.loop = true;
        l.useWorldSpace = true;
        l.widthMultiplier = width;
        l.sharedMaterial = PotionWorld.I.Mat(c, 4f);
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return l;
    }

    /// <summary>
    /// Replaces any earlier marker for the same id. Team 0 is red and every other value is blue. If
    /// the target isn't spawned, the old marker is left as it is.
    /// </summary>
    public static void SetTeam(ulong objectId, int team)
    {
        var p = I;
        var target = FindObject(objectId);
        if (target == null) return;
        if (p.marks.TryGetValue(objectId, out var old) && old != null) Destroy(old.gameObject);
        var mark = new GameObject("TeamMark").transform;
        var c = team == 0 ? new Color(1f, 0.3f, 0.3f) : new Color(0.3f, 0.55f, 1f);
        LowPoly.Part("Gem", LowPoly.Octa, PotionWorld.I.Mat(c, 2.5f), mark, Vector3.zero, new Vector3(0.35f, 0.45f, 0.35f));
        LowPoly.Part("Ring", LowPoly.Cyl8, PotionWorld.I.Mat(c, 1.5f), mark, new Vector3(0, -2.6f, 0), new Vector3(0.75f, 0.03f, 0.75f));
        foreach (var r in mark.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mark.gameObject.AddComponent<FollowTarget>().target = target;
        p.marks[objectId] = mark;
    }

    public static void ClearTeams()
    {
        if (inst == null) return;
        foreach (var kv in inst.marks) if (kv.Value != null) Destroy(kv.Value.gameObject);
        inst.marks.Clear();
    }

    void Update()
    {
        if (bomb != null && bomb.gameObject.activeSelf)
        {
            if (bombTarget == null) { bomb.gameObject.SetActive(false); }
            else
            {
                // Age speeds things up: the beep gap is 0.8 - 0.04·age, floored at 0.12 s, so at
                // age 10 it is 0.4 s and from age 17 onward it stays at the floor.
                float age = Time.time - bombSince;
                float sz = bombTarget.localScale.y;
                // The hover height scales with the holder's y scale: 2.6 units at scale 1, plus a
                // bob of up to 0.2.
                bomb.position = bombTarget.position + Vector3.up * (2.6f * sz + Mathf.Abs(Mathf.Sin(Time.time * 6f)) * 0.2f);
                bomb.rotation = Quaternion.Euler(Mathf.Sin(Time.time * 9f) * 15f, Time.time * 120f, 0);
                float pulse = 1f + Mathf.Abs(Mathf.Sin(Time.time * (6f + age))) * 0.15f;
                bomb.localScale = Vector3.one * pulse;
                if (Time.time > nextBeep)
                {
                    nextBeep = Time.time + Mathf.Max(0.12f, 0.8f - age * 0.04f);
                    SoundFX.Play(SoundFX.Plop, bomb.position, 0.5f);
                }
            }
        }
        if (ring != null)
        {
            // The drawn radius eases toward |ringRadius| at 6 units per second, so radius changes
            // animate instead of jumping.
            ringShown = Mathf.MoveTowards(ringShown, Mathf.Abs(ringRadius), Time.deltaTime * 6f);
            bool show = Mathf.Abs(ringRadius) > 0.01f;
            ring.enabled = innerRing.enabled = show;
            if (show)
            {
                float floor = ringCenter.y + 0.15f;
                for (int i = 0; i < 64; i++)
                {
                    float a = i * Mathf.PI * 2f / 64f;
                    float bump = ringRadius > 0 ? Mathf.Sin(a * 9f + Time.time * 6f) * 0.12f : 0f;
                    // The y offset is floor - center.y, which is 0.15, plus a flicker of up to
                    // 0.25, so the outer ring sits 0.15 to 0.4 above the center.
                    ring.SetPosition(i, ringCenter + new Vector3(Mathf.Cos(a) * (ringShown + bump), floor - ringCenter.y + Mathf.Abs(Mathf.Sin(a * 5f + Time.time * 4f)) * 0.25f, Mathf.Sin(a) * (ringShown + bump)));
                    innerRing.SetPosition(i, ringCenter + new Vector3(Mathf.Cos(a) * (ringShown - 0.25f), 0.12f, Mathf.Sin(a) * (ringShown - 0.25f)));
                }
                // This fires on roughly half of all frames, so the spark density depends on frame
                // rate.
                if (ringRadius > 0 && Random.value < 0.5f)
                {
                    float a = Random.value * Mathf.PI * 2f;
                    PotionWorld.I.Burst(ringCenter + new Vector3(Mathf.Cos(a) * ringShown, 0.2f, Mathf.Sin(a) * ringShown), new Color(1f, 0.5f, 0.1f), 3, 2f, 0.15f, 0.6f, -0.5f);
                }
            }
        }
    }
}

/// <summary>
/// Sits 2.95·scale.y above its target, higher than the potion's 2.6, and spins at 90°/s. It
/// destroys itself once the target is destroyed, which leaves a null entry in the marks dictionary;
/// SetTeam and ClearTeams both skip such entries.
/// </summary>
public class FollowTarget : MonoBehaviour
{
    public Transform target;

    void LateUpdate()
    {
        if (target == null) { Destroy(gameObject); return; }
        transform.position = target.position + Vector3.up * (2.95f * target.localScale.y);
        transform.rotation = Quaternion.Euler(0, Time.time * 90f, 0);
    }
}
