using UnityEngine;

// Turns this object to face the camera every frame.
public class Billboard : MonoBehaviour
{
    void LateUpdate()
    {
        Camera cam = Camera.main;
        // No main camera means the frame is skipped.
        if (cam == null)
        {
            return;
        }
        // Forward points from the camera toward the object, not back at the camera.
        transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
    }
}
