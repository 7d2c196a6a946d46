/*
 * Moves the menu camera in a slow drift around the pose it had at Awake, and offers a static
 * handle for turning it on and off. Show toggles the whole GameObject, and Instance falls back to
 * a search that includes inactive objects, so Show(true) still finds a camera that Show(false)
 * hid.
 */
using UnityEngine;

public class MenuCamera : MonoBehaviour
{
    public float sway = 0.2f; // position wobble amplitude, world units
    private static MenuCamera instance;
    private Vector3 startPos;
    private Quaternion startRot;

    public Camera Cam { get; private set; }
    public static MenuCamera Instance
    {
        get
        {
            // Include is needed because the object may have been deactivated by Show(false).
            if (instance == null) instance = FindFirstObjectByType<MenuCamera>(FindObjectsInactive.Include);
            return instance;
        }
    }

    void Awake()
    {
        instance = this;
        // The base pose is captured once; any later move of the transform is overwritten by
        // Update.
        startPos = transform.position;
        startRot = transform.rotation;
        Cam = GetComponent<Camera>();
    }

    public static void Show(bool on)
    {
        if (Instance != null) Instance.gameObject.SetActive(on);
    }

    void Update()
    {
        float t = Time.time;
        // Slow cinematic drift around the base pose
        transform.position = startPos + new Vector3(Mathf.Sin(t * 0.3f) * sway, Mathf.Sin(t * 0.47f) * sway * 0.5f, 0);
        // Rotation offsets stay within ±0.5° pitch and ±1° yaw.
        transform.rotation = startRot * Quaternion.Euler(Mathf.Sin(t * 0.37f) * 0.5f, Mathf.Sin(t * 0.23f) * 1f, 0);
    }
}
