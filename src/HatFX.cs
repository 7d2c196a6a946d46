using System.Collections;
using UnityEngine;

/// <summary>
/// Flying hats — when a wizard gets flushed his hat takes off and lands on the
/// receiver's head, stacking on whatever hats are already there.
/// </summary>
public static class HatFX
{
    public static CrazyWizard WizardOf(Combatant c)
    {
        // Inactive children are included so the wizard is found even while its model is disabled.
        return c == null ? null : c.GetComponentInChildren<CrazyWizard>(true);
    }

    /// <summary>Knocks the victim's hat off and sends a copy flying to the receiver.</summary>
    public static void Fly(Combatant victim, Combatant receiver)
    {
        var wiz = WizardOf(victim);
        // A wizard with no visible hat cannot lose another one.
        if (wiz == null || wiz.HatT == null || !wiz.HatVisible) return;
        // A copy flies while the original is only hidden, so GiveBack can show it again later.
        var go = Object.Instantiate(wiz.HatT.gameObject);
        go.SetActive(true);
        go.transform.localScale = Vector3.one * Mathf.Max(0.5f, victim.transform.localScale.y);
        // Every renderer on the copy is forced on so it shows in full.
        foreach (var r in go.GetComponentsInChildren<Renderer>()) { r.enabled = true; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; }
        wiz.SetHatVisible(false);

        var h = go.AddComponent<HatFlight>();
        h.from = victim.transform.position + Vector3.up * 2.2f * victim.transform.localScale.y;
        h.receiver = receiver;
        h.victimWizard = wiz;
        go.transform.position = h.from;
    }

    public static void Clear(Combatant c)
    {
        var w = WizardOf(c);
        if (w == null) return;
        w.ClearStack();
        w.SetHatVisible(true);
    }
}

public class HatFlight : MonoBehaviour
{
    public Vector3 from;
    public Combatant receiver;
    public CrazyWizard victimWizard;
    float start;
    Vector3 groundSpot;
    bool landed;

    void Start()
    {
        start = Time.time;
        // The ground fallback lies within 4 m of the start. The raycast ignores triggers, and if
        // it hits nothing the unadjusted point is kept.
        groundSpot = from + new Vector3(Random.Range(-4f, 4f), 0f, Random.Range(-4f, 4f));
        if (Physics.Raycast(groundSpot + Vector3.up * 3f, Vector3.down, out var gh, 20f, ~0, QueryTriggerInteraction.Ignore))
            groundSpot = gh.point + Vector3.up * 0.05f;
        // the victim grows his own hat back after a while
        FunRunner.I?.Run(GiveBack(victimWizard));
    }

    static IEnumerator GiveBack(CrazyWizard w)
    {
        yield return new WaitForSeconds(7f);
        // The check skips a hat that is already back, for example after Clear.
        if (w != null && !w.HatVisible)
        {
            w.SetHatVisible(true);
            PotionWorld.I.Burst(w.transform.position + Vector3.up * 2f, new Color(1f, 0.95f, 0.7f), 14, 2f, 0.12f, 0.5f, 1f, true);
        }
    }

    void Update()
    {
        if (landed) return;
        float k = Time.time - start;                   // the flight takes one second
        var wiz = HatFX.WizardOf(receiver);
        // The receiver is rechecked every frame. If he dies mid-flight the hat heads for the
        // ground spot instead.
        bool hasHead = receiver != null && !receiver.Dead && wiz != null;
        // aim for the top of the receiver's hat stack, or a spot on the ground if he's gone
        Vector3 to = hasHead
            ? receiver.transform.position + Vector3.up * (2.2f + 0.3f * wiz.StackCount) * receiver.transform.localScale.y
            : groundSpot;

        if (k >= 1f)
        {
            landed = true;
            if (hasHead)
            {
                wiz.StackHat(transform);
                SoundFX.PlayPitched(SoundFX.Boing, transform.position, 0.6f, 1.4f);
                if (Random.value < 0.5f) Speech.Say(receiver.transform, wiz.StackCount > 1 ? "SO MANY HATS!" : "NEW HAT!");
                // Only this component is removed, and the hat object now belongs to the receiver's
                // stack.
                Destroy(this);
                return;
            }
            transform.position = to;
            Destroy(gameObject, 10f);
            return;
        }

        // The arc adds up to 3 m of height, peaking at k = 0.5.
        transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 3f;
        transform.rotation = Quaternion.Euler(k * 720f, k * 300f, k * 200f);
    }
}
