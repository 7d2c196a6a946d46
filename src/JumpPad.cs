/*
 * Launches the local player upward when they stand on the pad. Each frame it checks the player's
 * horizontal distance against radius and their height against top. On a hit it adds an impulse,
 * plays a sound and a burst, and squashes the pad, which then eases back to full scale.
 */
using Unity.Netcode;
using UnityEngine;

// Bounce pad — launches the local player. Pure client-side (position check), cheap.
public class JumpPad : MonoBehaviour
{
    public float radius = 1.3f;
    public float power = 15;
    public float top = 1f;

    float cooldown;

    void Update()
    {
        var me = Combatant.Local;
        if (me == null || me.Dead || Time.time < cooldown) return;
        var d = me.transform.position - transform.position;
        // The player must be within 0.35 units vertically of the pad top.
        if (new Vector2(d.x, d.z).magnitude < radius && Mathf.Abs(d.y - top) < 0.35f)
        {
            // A 0.6-second cooldown stops the pad from launching again on the following frames
            // while the player is still inside its area.
            cooldown = Time.time + 0.6f;
            me.GetComponent<FirstPersonController>().AddImpulse(Vector3.up * power);
            SoundFX.Play(SoundFX.Bonk, transform.position, .8f);
            PotionWorld.I.Burst(transform.position + Vector3.up * top, new Color(1f, .5f, .6f), 16, 3f, .12f, .5f, 1);
            transform.localScale = new Vector3(1.2f, 0.7f, 1.2f);
        }
        transform.localScale = Vector3.Lerp(transform.localScale, Vector3.one, Time.deltaTime * 8);
    }
}
