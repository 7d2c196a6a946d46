/*
 * Spawns a short-lived damage number at a world point and animates it each frame until it removes
 * itself. Spawn builds the object with two TextMesh children from Make: a dark shadow copy and a
 * coloured front copy. LateUpdate then moves the number upward, turns it to face the camera,
 * scales it and fades both copies using the spawn time.
 */
using UnityEngine;

// Comic damage numbers that spawn at the hit point and drift up.
public class FloatNumber : MonoBehaviour
{
    TextMesh front, back;
    Color color;
    float born;
    Vector3 drift;

    public static void Spawn(Vector3 pos, string text, Color color)
    {
        // skip hits right in front of the camera
        var cam = Camera.main;
        // Hits closer than 1.6 units to the camera spawn nothing.
        if (cam != null && Vector3.Distance(cam.transform.position, pos) < 1.6f) return;
        var go = new GameObject("FloatNumber");
        go.transform.position = pos + new Vector3(Random.Range(-0.3f, 0.3f), 0, Random.Range(-0.3f, 0.3f));
        var fn = go.AddComponent<FloatNumber>();
        fn.color = color;
        fn.born = Time.time;
        // Starts rising at 1.3 units per second; LateUpdate slows this down to a floor of 0.3.
        fn.drift = new Vector3(Random.Range(-0.4f, 0.4f), 1.3f, 0);
        // Offset right, down and 0.01 along local +z. With the rotation set in LateUpdate, that
        // places the shadow just behind the front text.
        fn.back = fn.Make(text, new Vector3(0.02f, -0.02f, 0.01f), new Color(0.08f, 0.04f, 0.12f));
        fn.front = fn.Make(text, Vector3.zero, color);
    }

    TextMesh Make(string text, Vector3 pos, Color c)
    {
        var child = new GameObject("T");
        child.transform.SetParent(transform, false);
        child.transform.localPosition = pos;
        var tm = child.AddComponent<TextMesh>();
        FontKit.Apply(tm, true);
        tm.text = text;
        tm.fontSize = 72;
        tm.characterSize = 0.045f;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.color = c;
        return tm;
    }

    void LateUpdate()
    {
        var age = Time.time - born;
        // The number lives 1.2 seconds, and LateUpdate destroys it after that.
        if (age > 1.2f) { Destroy(gameObject); return; }
        var cam = Camera.main;
        transform.position += drift * Time.deltaTime;
        // Slows by 1.5 per second squared, so the rise reaches its 0.3 floor after about 0.67
        // seconds.
        drift.y = Mathf.Max(0.3f, drift.y - Time.deltaTime * 1.5f);
        if (cam != null)
        {
            // Faces away from the camera so the text reads correctly. The added wobble of up to 6
            // degrees shrinks to zero at 1.2 seconds.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position)
                * Quaternion.Euler(0, 0, Mathf.Sin(age * 14) * 6f * (1.2f - age));
            var d = Vector3.Distance(cam.transform.position, transform.position);
            // Pops from 0.4 to 1.35 scale in 0.12 seconds, then settles to 1 by 0.27 seconds.
            float s = age < 0.12f ? Mathf.Lerp(0.4f, 1.35f, age / 0.12f) : Mathf.Lerp(1.35f, 1f, Mathf.Clamp01((age - 0.12f) / 0.15f));
            // Keeps far numbers readable. At 10 units the factor is 1.0, and the clamp keeps it
            // between 0.6 (2 units or closer) and 2 (30 units or farther).
            transform.localScale = Vector3.one * s * Mathf.Clamp(0.5f + d * 0.05f, 0.6f, 2f);
        }
        // Fully opaque until 0.8 seconds, then fades over the last 0.4 seconds; at age 1.0 the
        // alpha is 0.5.
        float a = Mathf.Clamp01((1.2f - age) / 0.4f);
        front.color = new Color(color.r, color.g, color.b, a);
        back.color = new Color(0.08f, 0.04f, 0.12f, a);
    }
}
