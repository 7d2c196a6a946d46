/*
 * Makes a small decorative butterfly that drifts around the point where it was placed. Start
 * records that point and builds two wings and a body as children. Update keeps picking random
 * nearby targets and moves toward each at a capped speed with a vertical bob. It also turns the
 * butterfly to face its horizontal heading and swings the wings in mirror image.
 */
using UnityEngine;

// Ambient decoration: a little low-poly butterfly that wanders around its spawn point.
public class Butterfly : MonoBehaviour
{
    public Color color = new Color(1f, 0.7f, 0.3f);
    public float roam = 6f;
    Transform left, right;
    Vector3 home, target;
    /// <summary>
    /// nextTarget starts at zero, so the first Update picks a target at once. phase offsets the bob
    /// and the flap so that several butterflies do not move in step.
    /// </summary>
    float nextTarget, phase;

    void Start()
    {
        home = transform.position;
        phase = Random.Range(0f, 10f);
        Material m = PotionWorld.I.Mat(color, 0.6f);
        left = Wing(m, -1f);
        right = Wing(m, 1f);
        LowPoly.Part("Body", LowPoly.Cyl8, PotionWorld.I.Mat(new Color(0.15f, 0.12f, 0.1f), 0f), transform,
            new Vector3(0, 0, -0.06f), new Vector3(0.012f, 0.12f, 0.012f), Quaternion.Euler(90, 0, 0));
        target = home;
    }

    Transform Wing(Material mat, float side)
    {
        Transform w = new GameObject("Wing").transform;
        w.SetParent(transform, false);
        LowPoly.Part("W", LowPoly.Octa, mat, w, new Vector3(0.07f * side, 0, 0), new Vector3(0.14f, 0.01f, 0.11f));
        LowPoly.Part("W2", LowPoly.Octa, mat, w, new Vector3(0.05f * side, 0, -0.07f), new Vector3(0.09f, 0.01f, 0.07f));
        foreach (Renderer r in w.GetComponentsInChildren<Renderer>())
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return w;
    }

    void Update()
    {
        float t = Time.time + phase;
        if (Time.time > nextTarget)
        {
            nextTarget = Time.time + Random.Range(1.5f, 4f);
            Vector2 c = Random.insideUnitCircle * roam;
            target = home + new Vector3(c.x, Random.Range(0.3f, 2.2f), c.y);
        }
        Vector3 delta = target - transform.position;
        // Step length is the smaller of the remaining distance and 1.6 units per second, so the
        // butterfly stops on the target instead of overshooting it.
        Vector3 step = delta.normalized * Mathf.Min(delta.magnitude, Time.deltaTime * 1.6f);
        step.y += Mathf.Sin(t * 7f) * Time.deltaTime * 0.6f;
        transform.position += step;
        if (delta.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(new Vector3(delta.x, 0, delta.z) + Vector3.forward * 0.001f), Time.deltaTime * 4f);
        float flap = Mathf.Sin(t * 22f) * 55f;
        left.localRotation = Quaternion.Euler(0, 0, flap);
        right.localRotation = Quaternion.Euler(0, 0, -flap);
    }
}
