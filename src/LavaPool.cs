using Unity.Netcode;
using UnityEngine;

// Walk through it and you burn. Server-side hazard.
public class LavaPool : MonoBehaviour
{
    public float radius = 4;
    float tick;

    void Update()
    {
        // the child glow does the animation locally on every client
        transform.GetChild(0).localPosition = new Vector3(0, Mathf.Sin(Time.time * 1.5f) * .03f, 0);

        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        tick += Time.deltaTime;
        // The server ticks every 0.5 s, so 5 damage per tick is 10 per second, and Burn is
        // reapplied each tick.
        if (tick < .5f) return;
        tick = 0;
        // The loop walks a copy, so it is unaffected if All changes during Damage.
        foreach (var c in Combatant.All.ToArray())
        {
            if (!c.IsSpawned || c.Dead) continue;
            var d = c.transform.position - transform.position;
            // Only a height of 0.8 or more is skipped. There is no lower bound.
            if (d.y >= .8f) continue;
            if (new Vector2(d.x, d.z).magnitude < radius)
            {
                c.Damage(5, null);
                c.AddEffect(EffectType.Burn, 2);
            }
        }
    }
}
