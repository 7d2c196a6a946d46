/*
 * Spawns short-lived comic props, falling rubber ducks and a falling cow, and animates each with a
 * coroutine handed to FunRunner.I. When that instance is null, the calls do nothing. Each prop is
 * built from LowPoly parts with materials taken from PotionWorld.I and is removed on a timer.
 * DuckSqueak gives every duck a throttled squeak when it hits something hard enough.
 */
using System.Collections;
using UnityEngine;

/// Harmless absurdity.
public static class ChaosProps
{
    /// Rubber ducks rain down over the area.
    public static void DuckRain(Vector3 center, float radius)
    => FunRunner.I?.Run(Ducks(center, radius));

    static IEnumerator Ducks(Vector3 center, float radius)
    {
        var w = PotionWorld.I;
        var yellow = w.Mat(new Color(1f, .85f, .15f), 0);
        var orange = w.Mat(new Color(1f, .5f, .1f), 0);
        var black = w.Mat(new Color(.05f, .05f, .05f), 0);
        // Spawns 70 ducks, one every 0.08 s, so the rain lasts about 5.6 s. Each duck is placed 14
        // to 20 units above a random point inside a disc of the given radius in the XZ plane.
        for (int i = 0; i < 70; i++)
        {
            var p = Random.insideUnitCircle * radius;
            var go = new GameObject("RubberDuck");
            go.transform.position = center + new Vector3(p.x, 14 + Random.Range(0f, 6f), p.y);
            go.transform.rotation = Random.rotation;
            LowPoly.Part("Body", LowPoly.Gem, yellow, go.transform, Vector3.zero, new Vector3(.45f, .35f, .55f));
            LowPoly.Part("Head", LowPoly.Gem, yellow, go.transform, new Vector3(0, .28f, .18f), Vector3.one * .28f);
            LowPoly.Part("Beak", LowPoly.Cube, orange, go.transform, new Vector3(0, .26f, .34f), new Vector3(.14f, .05f, .12f));
            LowPoly.Part("EyeL", LowPoly.Gem, black, go.transform, new Vector3(-.08f, .33f, .28f), Vector3.one * .05f);
            LowPoly.Part("EyeR", LowPoly.Gem, black, go.transform, new Vector3(.08f, .33f, .28f), Vector3.one * .05f);
            go.AddComponent<SphereCollider>().radius = .28f;
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = .15f;
            rb.angularVelocity = Random.insideUnitSphere * 6f;
            go.AddComponent<DuckSqueak>();
            // Each duck is removed 14 s after it spawns, whether or not it has landed.
            Object.Destroy(go, 14);
            yield return new WaitForSeconds(.08f);
        }
    }

    /// A cow falls from the sky. Yes.
    public static void Cow(Vector3 point) => FunRunner.I?.Run(CowFall(point));

    static IEnumerator CowFall(Vector3 point)
    {
        var w = PotionWorld.I;
        var cowT = new GameObject("HolyCow").transform;
        Material bw = w.Mat(new Color(.95f, .95f, .92f), 0), blk = w.Mat(new Color(.1f, .08f, .08f), 0), pink = w.Mat(new Color(1f, .6f, .65f), 0);
        LowPoly.Part("Body", LowPoly.Cube, bw, cowT, new Vector3(0, 1f, 0), new Vector3(.9f, .8f, 1.6f));
        LowPoly.Part("Spot1", LowPoly.Cube, blk, cowT, new Vector3(.46f, 1.1f, .2f), new Vector3(.02f, .4f, .5f));
        LowPoly.Part("Spot2", LowPoly.Cube, blk, cowT, new Vector3(-.46f, .95f, -.3f), new Vector3(.02f, .35f, .45f));
        LowPoly.Part("Head", LowPoly.Cube, bw, cowT, new Vector3(0, 1.35f, .95f), new Vector3(.55f, .55f, .5f));
        LowPoly.Part("Nose", LowPoly.Cube, pink, cowT, new Vector3(0, 1.22f, 1.22f), new Vector3(.45f, .25f, .08f));
        for (int s = -1; s <= 1; s += 2)
        {
            LowPoly.Part("Horn", LowPoly.Cone7, bw, cowT, new Vector3(.2f * s, 1.7f, .95f), new Vector3(.06f, .18f, .06f));
            LowPoly.Part("LegF", LowPoly.Cube, bw, cowT, new Vector3(.3f * s, .35f, .55f), new Vector3(.18f, .7f, .18f));
            LowPoly.Part("LegB", LowPoly.Cube, bw, cowT, new Vector3(.3f * s, .35f, -.55f), new Vector3(.18f, .7f, .18f));
        }

        Vector3 from = point + Vector3.up * 26;
        float t0 = Time.time;
        var spin = Random.rotation;
        // The landing yaw is rolled once, so the cow eases toward the pose it lands in.
        var land = Quaternion.Euler(0, Random.Range(0f, 360f), 0);
        SoundFX.PlayPitched(SoundFX.Moo, from, .9f, Random.Range(.9f, 1.2f));
        while (Time.time - t0 < 1.15f)
        {
            float u = (Time.time - t0) / 1.15f;
            // Squaring u makes the fall speed up: at half time the cow has covered only a quarter
            // of the drop.
            cowT.position = Vector3.Lerp(from, point, u * u);
            cowT.rotation = Quaternion.Slerp(spin, land, u);
            yield return null;
        }
        // On the loop's last frame u is still below 1, so the exact position and pose are set here
        // before the impact effects play.
        cowT.position = point;
        cowT.rotation = land;
        SoundFX.Play(SoundFX.Bonk, point);
        SoundFX.PlayPitched(SoundFX.Moo, point, 1f, .8f);
        PotionWorld.I.Burst(point + Vector3.up * .3f, new Color(.85f, .8f, .7f), 40, 6f, .25f, .8f, .3f, true);
        ScreenFX.ShakeAt(point, .5f, 15);

        yield return new WaitForSeconds(4f);
        // After a 4 s rest the cow shrinks from full size to zero at two units per second, which
        // takes about half a second.
        for (float s = 1f; s > 0; s -= Time.deltaTime * 2f)
        {
            // Stops if the cow was destroyed elsewhere during the wait, since Unity's null
            // comparison returns true for destroyed objects.
            if (cowT == null) yield break;
            cowT.localScale = Vector3.one * s;
            yield return null;
        }
        if (cowT != null) Object.Destroy(cowT.gameObject);
    }
}

public class DuckSqueak : MonoBehaviour
{
    /// <summary>
    /// Starts at 0, so no squeak plays within the first 0.3 s of game time.
    /// </summary>
    float last;
    void OnCollisionEnter(Collision c)
    {
        // Ignores impacts slower than 2.5 and any that come within 0.3 s of the last squeak, so a
        // duck rolling or bouncing in place stays mostly quiet.
        if (Time.time - last < .3f || c.relativeVelocity.magnitude < 2.5f) return;
        last = Time.time;
        SoundFX.PlayPitched(SoundFX.Squeak, transform.position, .35f, Random.Range(.85f, 1.25f));
    }
}
