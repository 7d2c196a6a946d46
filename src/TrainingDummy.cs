/*
 * Gives a combatant dummy two reactions. Any damage makes its visual rock about a horizontal axis
 * side-on to the main camera's view. Tumble frees the rigidbody's rotation and spins it, and
 * FixedUpdate stands it back upright once the deadline set there passes.
 */
using UnityEngine;

[RequireComponent(typeof(Combatant))]
public class TrainingDummy : MonoBehaviour
{
    public Transform visual;
    float wobble;
    Combatant c;
    void Awake()
    {
        c = GetComponent<Combatant>();
        c.OnDamaged += d => { wobble = 1f;
            var cam = Camera.main;
            var n = cam != null ? transform.position - cam.transform.position : Vector3.forward;
            // Flattening the camera-to-dummy vector keeps the rocking axis horizontal, so the
            // dummy nods away from the viewer.
            n.y = 0; wobbleAxis = Vector3.Cross(Vector3.up, n.normalized); };
    }

    Vector3 wobbleAxis = Vector3.right;

    // Knocks the dummy over with a spin. It stands back up a couple of seconds later.
    public void Tumble(Vector3 velocity)
    {
        var rb = GetComponent<Rigidbody>();
        if (rb == null) return;
        rb.freezeRotation = false;
        rb.AddTorque(Vector3.Cross(Vector3.up, velocity).normalized * 9f
                     + Random.insideUnitSphere * 4f, ForceMode.VelocityChange);
        standUpAt = Time.time + 2.6f;
    }

    float standUpAt = -1f;

    void FixedUpdate()
    {
        // A value of -1 means no tumble is pending, so upright bodies are left alone.
        if (standUpAt < 0f || Time.time < standUpAt) return;
        var rb = GetComponent<Rigidbody>();
        standUpAt = -1f;
        rb.angularVelocity = Vector3.zero;
        float yaw = transform.eulerAngles.y;
        rb.MoveRotation(Quaternion.Euler(0f, yaw, 0f));
        // Only the yaw is kept, and the body is lifted 0.4 units so it doesn't right itself inside
        // the ground.
        rb.MovePosition(rb.position + Vector3.up * 0.4f);
        rb.freezeRotation = true;
    }

    void Update()
    {
        if (visual == null) return;
        wobble = Mathf.MoveTowards(wobble, 0f, Time.deltaTime * 1.6f);
        // With wobble at 1 the swing is ±18 degrees, and it fades to rest in 1/1.6 ≈ 0.63 s.
        float a = Mathf.Sin(Time.time * 18f) * 18f * wobble;
        visual.localRotation = Quaternion.AngleAxis(a, transform.InverseTransformDirection(wobbleAxis));
    }
}
