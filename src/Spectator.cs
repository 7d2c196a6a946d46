using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// When your wizard is out (KO'd or the round is over) this takes over the view:
/// you watch the living wizards from a third-person cam, click through them, and
/// get your sound back.  Nothing here is networked - each machine spectates alone.
public class Spectator : MonoBehaviour
{
    public static Spectator I;
    public static bool Active { get; private set; }

    /// Out for the rest of the round: still in the real round (game over counts as
    /// "round in progress"), just waiting for the next one - so spectating stays on.
    public static bool OutOfRound;

    /// <summary>
    /// ulong.MaxValue stands for no killer. killedAt starts at -9 so the 6-second revenge window is
    /// already shut before anyone has died (Time.time minus -9 is at least 9).
    /// </summary>
    static ulong killerId = ulong.MaxValue;
    static float killedAt = -9f;
    Camera cam;
    AudioListener listener;
    Combatant target;
    Vector3 camPos;
    float orbit;
    float switchedAt;
    bool wasActive;

    void Awake() { I = this; }

    /// Step out of / back into the round for good (no-spectating mode and game over).
    public static void SetOut(bool on)
    {
        OutOfRound = on;
        if (!on) killerId = ulong.MaxValue;   // fresh round: who killed you is forgotten
    }

    /// Who ended your round.  Kept only a little while - spectating starts on your
    /// KILLER during the first few seconds after you went out, then moves on.
    public static void KilledBy(ulong objectId)
    {
        killerId = objectId;
        killedAt = Time.time;
    }

    bool ShouldSpectate()
    {
        Combatant me = Combatant.Local;
        Lobby l = Lobby.I;
        if (me == null || l == null || !l.Playing || PartyManager.InLobby || TrailerDirector.Active) return false;
        // This check comes before the OutOfRound test, so being out for the round never pulls a
        // living duellist into spectating.
        if (DuelManager.InMyDuel && !me.Dead) return false;   // my 1v1 still goes on - I ARE in it
        return me.Dead || OutOfRound;
    }

    void LateUpdate()
    {
        bool want = ShouldSpectate();
        // Begin and End run only on the frame the wanted state flips, never every frame.
        if (want != wasActive) { if (want) Begin(); else End(); }
        wasActive = want;
        Active = want;
        if (!want) return;

        var list = Candidates();
        // Retarget when the target died, despawned or stopped being a candidate. This stays null
        // only when the list is empty.
        if (target == null || target.Dead || !list.Contains(target)) target = FirstTarget(list);

        // click / jump / gamepad south switch forward; right-click / gamepad east back
        bool fwd = Input.GetMouseButtonDown(0) || Pad.NextDown || Input.GetKeyDown(KeyCode.Space) || Pad.JumpDown;
        bool bck = Input.GetMouseButtonDown(1) || Pad.PrevDown;
        // Switches at most once per 0.15 s, so one press that reaches several of the inputs above
        // only moves one step.
        if ((fwd || bck) && list.Count > 0 && Time.time - switchedAt > 0.15f)
        {
            switchedAt = Time.time;
            int i = list.IndexOf(target);
            // Adding Count keeps the value non-negative before the modulo, so back wraps around.
            // For example, with 3 candidates, index 0 going back gives (0-1+3)%3 = 2. A target
            // missing from the list gives IndexOf -1, so forward lands on 0.
            i = (i + (fwd ? 1 : -1) + list.Count) % list.Count;
            target = list[i];
            SoundFX.Play2D(SoundFX.Plop, 0.4f);
        }

        // Reached only when there are no candidates at all.
        if (target == null)
        {
            // everyone is out: float up over the arena
            Vector3 ctr = Vector3.zero;
            if (PartyManager.I != null) PartyManager.I.Arena(out ctr, out _);
            Vector3 tgt = ctr + new Vector3(0, 12f, -14f);
            // Frame-rate-scaled lerp. It eases toward the overview spot instead of jumping there.
            camPos = Vector3.Lerp(camPos, tgt, Time.deltaTime * 2f);
            cam.transform.position = camPos;
            cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation,
                                                      Quaternion.LookRotation(ctr - camPos), Time.deltaTime * 3f);
            return;
        }

        float look = Input.GetAxisRaw("Mouse X") * GameSettings.Sensitivity * 0.6f + Pad.Look.x * 120f * Time.deltaTime;
        orbit += look + Time.deltaTime * 6f;           // slow arena-watching spin
        // All camera distances scale with the target's height. The 0.6 floor keeps a shrunk wizard
        // from pulling the camera into its head.
        float scale = Mathf.Max(0.6f, target.transform.localScale.y);
        Vector3 focus = target.transform.position + Vector3.up * 1.4f * scale;
        // The +180 puts the camera behind the target's facing. The orbit offset is then added on
        // top.
        Vector3 dir = Quaternion.Euler(0, target.transform.eulerAngles.y + 180f + orbit, 0) * Vector3.forward;
        Vector3 desired = focus + dir * 5.5f * scale + Vector3.up * 1.8f * scale;
        // The cast runs from the focus outward, so it finds whatever sits between the target and
        // the camera. Hits on the target's own colliders don't count.
        if (Physics.Linecast(focus, desired, out RaycastHit wall, ~0, QueryTriggerInteraction.Ignore)
            && !wall.collider.transform.IsChildOf(target.transform))
            desired = wall.point + (focus - desired).normalized * 0.4f;        // don't clip through walls

        camPos = Vector3.Lerp(camPos, desired, Time.deltaTime * 5f);
        // If the camera is more than 15 m from the focus (teleport, respawn, new target), it snaps
        // instead of sweeping across the map.
        if ((camPos - focus).sqrMagnitude > 15f * 15f) camPos = desired;       // target blipped away
        cam.transform.position = camPos;
        cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, Quaternion.LookRotation(focus - camPos), Time.deltaTime * 10f);
    }

    System.Collections.Generic.List<Combatant> Candidates()
    {
        var list = new System.Collections.Generic.List<Combatant>();
        var me = Combatant.Local;
        var pm = PartyManager.I;
        // not the wizards idling at the empty glowing spot between rounds
        Vector3 spot = pm != null && pm.spectatorSpot != null ? pm.spectatorSpot.position : new Vector3(0, -999, 0);
        foreach (var c in Combatant.All)
            if (c != me && c.IsSpawned && !c.Dead && c.IsFighter && !c.HiddenFromOthers &&
                Vector3.Distance(c.transform.position, spot) >= 7f && c.transform.position.y >= -25f) list.Add(c);
        // Candidates are rebuilt every frame. Sorting by id keeps the forward/back order the same
        // from frame to frame.
        list.Sort((a, b) => a.NetworkObjectId.CompareTo(b.NetworkObjectId));   // stable click order
        return list;
    }

    Combatant FirstTarget(System.Collections.Generic.List<Combatant> list)
    {
        // Inside 6 s of KilledBy, the killer is picked first if still a candidate. Otherwise the
        // nearest wizard to the local one is picked.
        if (Time.time - killedAt < 6f)
            foreach (var c in list) if (c.NetworkObjectId == killerId) return c;   // revenge shot
        var me = Combatant.Local;
        Combatant best = null; float bestD = float.MaxValue;
        foreach (var c in list)
        {
            // With no local wizard every distance is 0. The strict < then picks the lowest id.
            float d = me != null ? Vector3.Distance(c.transform.position, me.transform.position) : 0;
            if (d < bestD) { bestD = d; best = c; }
        }
        return best;
    }

    void Begin()
    {
        var me = Combatant.Local;
        PlayerNet net = me != null ? me.GetComponent<PlayerNet>() : null;
        Camera gameCam = net != null ? net.cameraRoot.GetComponent<Camera>() : Camera.main;
        // The camera is built once and reused on later spectates. It copies the combat camera and
        // its anti-aliasing so the picture matches.
        if (cam == null)
        {
            var go = new GameObject("SpectatorCam");
            cam = go.AddComponent<Camera>();
            if (gameCam != null) cam.CopyFrom(gameCam);
            var ad = go.AddComponent<UniversalAdditionalCameraData>();
            ad.renderPostProcessing = true;
            var src = gameCam != null ? gameCam.GetComponent<UniversalAdditionalCameraData>() : null;
            if (src != null) { ad.antialiasing = src.antialiasing; ad.antialiasingQuality = src.antialiasingQuality; }
            listener = go.AddComponent<AudioListener>();
        }
        cam.fieldOfView = 60f;                         // a bit wider than the combat FOV
        cam.depth = (gameCam != null ? gameCam.depth : 0) + 3;   // unanimated viewmodels don't paint over our frame
        cam.gameObject.SetActive(true);
        // Only one AudioListener should be live. The spectator camera's listener takes over the
        // sound.
        if (net != null) net.cameraRoot.GetComponent<AudioListener>().enabled = false;
        camPos = gameCam != null ? gameCam.transform.position : Vector3.up * 5f;
        cam.transform.SetPositionAndRotation(camPos, gameCam != null ? gameCam.transform.rotation : Quaternion.identity);
        target = null;
        orbit = 0f;
    }

    void End()
    {
        if (cam != null) cam.gameObject.SetActive(false);
        var me = Combatant.Local;
        PlayerNet net = me != null ? me.GetComponent<PlayerNet>() : null;
        // The game listener is not turned back on while in the lobby.
        if (net != null && !PartyManager.InLobby) net.cameraRoot.GetComponent<AudioListener>().enabled = true;
        target = null;
    }

    void OnGUI()
    {
        if (!Active || Lobby.CleanShots) return;
        UI.Init();
        float w = Screen.width, h = Screen.height;
        var me = Combatant.Local;
        string who = target != null ? target.Name : "the arena";

        // Dead but not out means a respawn is coming. The killer heading shows only while the
        // camera is still on the killer within the 6 s window.
        string head = me != null && me.Dead && !OutOfRound
            ? (Time.time - killedAt < 6f && target != null && target.NetworkObjectId == killerId
                ? "WOBBLED BY " + who.ToUpperInvariant() : "KNOCKED OUT  -  respawning ...")
            : "YOU ARE OUT  -  spectating until the next round";
        var hs = new GUIStyle(UI.Center) { fontSize = 26 };
        hs.normal.textColor = new Color(1f, 0.82f, 0.4f);
        var box = new Rect(w / 2 - 320, h - 170f, 640, 92);
        UI.Row(box, new Color(0.08f, 0.05f, 0.14f, 0.72f));
        UI.ShadowLabel(new Rect(box.x, box.y + 8, box.width, 32), head, hs);
        var ts = new GUIStyle(UI.Center) { fontSize = 20 };
        UI.ShadowLabel(new Rect(box.x, box.y + 40, box.width, 26), "Watching:  " + who, ts);
        var hint = new GUIStyle(UI.Center) { fontSize = 13 };
        hint.normal.textColor = new Color(1, 1, 1, 0.65f);
        UI.ShadowLabel(new Rect(box.x, box.y + 66, box.width, 20),
            Pad.UsingPad ? Pad.Name("prev") + " / " + Pad.Name("next") + "  switch wizard  ·  right stick  look around"
                         : "Left / right click  switch wizard  ·  mouse  look around", hint);
    }
}
