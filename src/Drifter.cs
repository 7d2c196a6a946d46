using UnityEngine;

/// <summary>The smoke drifting past the title mountains: it wanders slowly around the spot where it started.</summary>
public class Drifter : MonoBehaviour
{
    public float speed = 1.2f;
    Vector3 start;
    float phase;
    /// <summary>
    /// A random phase keeps several drifters from moving in step.
    /// </summary>
    void Start() { start = transform.position; phase = Random.Range(0f, 100f); }
    void Update()
    {
        float t = Time.time + phase;
        // Drifts ±25 on x and ±12 on z around the start; at speed 1.2 the x swing takes 2π/0.024 ≈
        // 262 s. The ±0.6 vertical bob repeats about every 21 s, whatever the speed.
        transform.position = start + new Vector3(Mathf.Sin(t * 0.02f * speed) * 25f,
                                                 Mathf.Sin(t * 0.3f) * 0.6f,
                                                 Mathf.Cos(t * 0.015f * speed) * 12f);
    }
}
