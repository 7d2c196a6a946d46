/*
 * Renders a picture-in-picture view of another combatant's flight. Show places a camera near the
 * launch point and records the start. The camera is created on first use and kept across scene
 * loads. Follow chases the target for 4.2 s while tracking the farthest horizontal distance.
 * DrawGUI, called on each GUI event, runs Follow on Repaint and draws the render texture with a
 * distance readout. All state is static and shared, so a new Show restarts the flight and cancels
 * any end banner.
 */
using UnityEngine;

/// <summary>
/// Picture-in-picture cam that follows another wizard's flight when he gets flushed.
/// </summary>
public static class FailCam
{
    static Camera cam;
    static RenderTexture rt;
    static Combatant target;
    static Vector3 start;
    static float startTime;
    /// <summary>
    /// Farthest horizontal distance from the start point reached so far; Show resets it to zero.
    /// </summary>
    static float maxDist;

    public static void Show(Combatant c, Vector3 from)
    {
        // Skipped for the local player and whenever Lobby.CleanShots is set; the camera and
        // texture are built only once and reused for later flights.
        if (c == null || c == Combatant.Local || Lobby.CleanShots) return;
        if (cam == null)
        {
            rt = new RenderTexture(512, 288, 16);
            var go = new GameObject("FailCam");
            Object.DontDestroyOnLoad(go);
            cam = go.AddComponent<Camera>();
            cam.targetTexture = rt;
            cam.fieldOfView = 58f;
            cam.farClipPlane = 400f;
        }
        target = c;
        start = from;
        startTime = Time.time;
        maxDist = 0f;
        who = c.Name;
        // -9 keeps Time.time - endTime above the 2.2 s banner window, so a new flight clears any
        // EPIC FAIL! still showing.
        endTime = -9f;
        cam.enabled = true;
        cam.transform.position = from + new Vector3(4f, 3f, -4f);
    }

    static float endTime = -9f;
    static string who = "";

    static void Follow()
    {
        if (cam == null || !cam.enabled) return;
        float t = Time.time - startTime;
        // After 4.2 s, or once the target is gone, the camera turns off. Only flights farther than
        // 12 m set endTime, so a 15 m flight gets a 2.2 s EPIC FAIL! banner while a 10 m one just
        // disappears.
        if (target == null || t > 4.2f)
        {
            cam.enabled = false;
            if (maxDist > 12f) endTime = Time.time;
            return;
        }
        var pos = target.transform.position;
        var flat = pos - start; flat.y = 0f;
        maxDist = Mathf.Max(maxDist, flat.magnitude);
        // Direction of travel on the ground plane. Until the target is about 0.7 m out (squared
        // length 0.5), it falls back to world forward rather than normalizing a near-zero vector.
        var dir = flat.sqrMagnitude > 0.5f ? flat.normalized : Vector3.forward;
        // The goal sits 6 m behind the target along its travel, 3 m to its right and 3 m up.
        var camTarget = pos - dir * 6f + Vector3.Cross(Vector3.up, dir) * 3f + Vector3.up * 3f;
        // Frame-rate-scaled easing toward the goal instead of snapping; rotation eases twice as
        // fast to keep a point one unit above the target in view.
        cam.transform.position = Vector3.Lerp(cam.transform.position, camTarget, Time.deltaTime * 4f);
        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, Quaternion.LookRotation(pos + Vector3.up - cam.transform.position), Time.deltaTime * 8f);
    }

    /// <summary>Flushed wizards are just flung — the CAM shows the flight.</summary>
    public static void DrawGUI()
    {
        // Repaint comes once a frame, so the camera follows once a frame.
        if (Event.current.type != EventType.Repaint) return;
        Follow();
        float sw = Screen.width;
        bool playing = cam != null && cam.enabled;
        // ending is true for 2.2 s after Follow records endTime; the panel stays up while the
        // camera plays or the banner shows.
        bool ending = Time.time - endTime < 2.2f;
        if (!playing && !ending) return;
        UI.Init();
        float w = 384, h = 216;
        // A 384×216 panel 24 px from the right edge and 150 px down, with a darker backing
        // reaching 30 px above it for the title.
        var box = new Rect(sw - w - 24f, 150f, w, h);
        UI.Row(new Rect(box.x - 6f, box.y - 30f, box.width + 12f, box.height + 40f), new Color(0.08f, 0.05f, 0.14f, 0.85f));
        var tag = new GUIStyle(UI.Center) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
        tag.normal.textColor = new Color(1f, 0.45f, 0.4f);
        GUI.Label(new Rect(box.x + 4f, box.y - 28f, box.width, 24f), "● FAIL-CAM:  " + who, tag);
        if (rt != null) GUI.DrawTexture(box, rt, ScaleMode.ScaleAndCrop);
        var s = new GUIStyle(UI.CenterBig) { fontSize = ending ? 34 : 26 };
        s.normal.textColor = new Color(1f, 0.85f, 0.3f);
        // While playing, the label shows the running rounded distance; when ending, it swaps to a
        // larger EPIC FAIL! raised to 80 px above the bottom, with the final distance beneath.
        UI.ShadowLabel(new Rect(box.x, box.yMax - (ending ? 80 : 40), box.width, 40f), ending ? "EPIC FAIL!" : Mathf.RoundToInt(maxDist) + " m", s);
        if (ending)
            UI.ShadowLabel(new Rect(box.x, box.yMax - 44f, box.width, 40f), "Flight: " + Mathf.RoundToInt(maxDist) + " m", new GUIStyle(UI.Center) { fontSize = 22 });
    }
}
