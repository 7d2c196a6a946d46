using UnityEngine;

/// Slow kiddie-ride spin (and up/down bob) for things meant to read as a reward.
public class Spinner : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    public float speed = 30f;
    public float bob;                 // 0 = spin in place
    Vector3 start;
    float phase;

    void Start()
    {
        start = transform.localPosition;
        // The random phase keeps neighbouring bobbers from moving in step.
        phase = Random.Range(0f, 10f);
    }

    void Update()
    {
        transform.Rotate(axis, speed * Time.deltaTime, Space.Self);
        if (bob > 0f)
            transform.localPosition = start + Vector3.up * Mathf.Sin(Time.time * 1.6f + phase) * bob;
    }
}

/// Sway settings: how far and how fast.
public class SwayMarker : MonoBehaviour
{
    public float amount = 2f;
    public float speed = 1f;
}
