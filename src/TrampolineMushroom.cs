/*
 * Launches whoever stands in the trigger. The local player gets an upward impulse through
 * FirstPersonController, while bots are pushed only by the server's copy through their rigidbody.
 * Both paths call Boing, which restarts the cap's squash animation that Update plays out.
 */
using UnityEngine;
using Unity.Netcode;

// A squashy toadstool: step on it (yourself, or a bot) and it launches you up.
public class TrampolineMushroom : MonoBehaviour
{
    public Transform cap;
    float last, squash;

    void OnTriggerStay(Collider other)
    {
        // One cooldown is shared by everyone, so after any launch nothing is launched again for
        // 0.45 s.
        if (Time.time - last < 0.45f) return;
        var me = Combatant.Local;
        if (me != null && other.transform == me.transform)
        {
            var fp = me.GetComponent<FirstPersonController>();
            if (fp == null) return;
            last = Time.time;
            fp.AddImpulse(Vector3.up * 19f);
            Boing();
            if (Random.value < 0.4f) PlayerHUD.Announce("BOING!", new Color(0.6f, 1f, 0.6f));
            return;
        }
        var bot = other.GetComponent<BotWizard>();
        if (bot != null && bot.IsServer && bot.Active)
        {
            last = Time.time;
            var rb = bot.GetComponent<Rigidbody>();
            // Overwriting the vertical speed with 17 cancels any fall, while the horizontal motion
            // is kept.
            if (!rb.isKinematic) rb.linearVelocity = new Vector3(rb.linearVelocity.x, 17f, rb.linearVelocity.z);
            Boing();
        }
    }

    void Boing()
    {
        squash = 1f;
        SoundFX.PlayPitched(SoundFX.Boing, transform.position + Vector3.up, 0.8f, Random.Range(0.9f, 1.15f));
    }

    void Update()
    {
        if (cap == null || squash <= 0f) return;
        squash = Mathf.MoveTowards(squash, 0f, Time.deltaTime * 2.5f);
        // At squash 1 the swing reaches ±0.25, widening the cap while flattening it. It then fades
        // out over 0.4 s.
        float s = Mathf.Sin(squash * 20f) * squash * 0.25f;
        cap.localScale = new Vector3(1f + s, 1f - s, 1f + s);
    }
}
