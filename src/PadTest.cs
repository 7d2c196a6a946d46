/*
 * Scripted gamepad check on a virtual Gamepad, run once the local combatant exists and the match
 * is playing. It walks and turns, pulls the right trigger, taps North, then taps Start. Along the
 * way it logs movement, throw count, wand mode and pause state, optionally saves two screenshots,
 * and quits at 11 s. Update advances step only when its time mark passes, and each press is
 * released in the following step.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Autotest: drives a virtual gamepad — stick to walk and turn, trigger to throw, a face button
/// for the wand, then Start for the pause menu — and logs and screenshots the results.
/// </summary>
public class PadTest : MonoBehaviour
{
    float start = -1f;
    Gamepad pad;

    void Start()
    {
        string[] cli = System.Environment.GetCommandLineArgs();
        // Takes the argument after -shots as the screenshot folder; a trailing -shots with no
        // value is ignored, and without it no screenshots are written.
        for (int i = 0; i < cli.Length - 1; i++) if (cli[i] == "-shots") shotDir = cli[i + 1];
        pad = InputSystem.AddDevice<Gamepad>();
        // Makes this device Gamepad.current, which other input code such as the emote shortcuts
        // reads.
        pad.MakeCurrent();
    }

    void Set(Vector2 left, Vector2 right, float rt, GamepadButton? button = null)
    {
        // Each call queues a complete state, so any stick, trigger or button not passed here is
        // released by the same event.
        var st = new GamepadState { leftStick = left, rightStick = right, rightTrigger = rt };
        if (button != null) st = st.WithButton(button.Value);
        InputSystem.QueueStateEvent(pad, st);
    }

    Vector3 pos0; float yaw0; int throws0; int step;
    string shotDir;

    void Update()
    {
        var me = Combatant.Local;
        if (me == null || Lobby.I == null || !Lobby.I.Playing) return;
        // The clock starts on the first frame the match is playing, not at load, so every time
        // mark below is relative to that moment.
        if (start < 0f) { start = Time.time; FirstPersonController.SetCursorLocked(true); }
        float t = Time.time - start;

        switch (step)
        {
            case 0:                                   // let the match settle first
                // Baseline position and yaw for the movement log in step 2.
                if (t > 3f) { pos0 = me.transform.position; yaw0 = me.transform.eulerAngles.y; step = 1; }
                break;
            case 1:                                   // walk forward + turn right
                Set(new Vector2(0f, 1f), new Vector2(1f, 0f), 0f);
                // Requeues the same walk-and-turn state every frame from 3 s to 4.5 s, then a
                // neutral state stops the movement.
                if (t > 4.5f) { Set(Vector2.zero, Vector2.zero, 0f); step = 2; }
                break;
            case 2:
                // Runs for a single frame. DeltaAngle makes a turn across 0/360 read as its short
                // difference, made positive with Abs.
                Debug.Log($"AUTOTEST pad moved {Vector3.Distance(pos0, me.transform.position):0.0} m, turned {Mathf.Abs(Mathf.DeltaAngle(yaw0, me.transform.eulerAngles.y)):0} deg, usingPad {Pad.UsingPad} style {Pad.CurrentStyle}");
                // Throw counter baseline, so step 5 logs only the throws made by this trigger
                // pull.
                throws0 = Profile.Stat("throw");
                step = 3;
                break;
            case 3:                                   // press the trigger to throw
                // The trigger is held for 0.3 s, from 5.5 s to 5.8 s, and released in step 4.
                if (t > 5.5f) { Set(Vector2.zero, Vector2.zero, 1f); step = 4; }
                break;
            case 4:
                if (t > 5.8f) { Set(Vector2.zero, Vector2.zero, 0f); step = 5; }
                break;
            case 5:
                // Logs throws since the baseline, then taps North for 0.3 s before the wand mode
                // is logged at 8 s.
                if (t > 6.6f) { Debug.Log($"AUTOTEST pad throws {Profile.Stat("throw") - throws0}"); Set(Vector2.zero, Vector2.zero, 0f, GamepadButton.North); step = 6; }
                break;
            case 6:
                if (t > 6.9f) { Set(Vector2.zero, Vector2.zero, 0f); step = 7; }
                break;
            case 7:
                if (t > 8f)
                {
                    Debug.Log($"AUTOTEST pad wand mode {PlayerWand.WandMode}");
                    if (shotDir != null) ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, "pad_hud.png"));
                    // Start is held until 8.3 s, and the pause state is read 1.2 s after release.
                    Set(Vector2.zero, Vector2.zero, 0f, GamepadButton.Start);   // open the pause menu
                    step = 8;
                }
                break;
            case 8:
                if (t > 8.3f) { Set(Vector2.zero, Vector2.zero, 0f); step = 9; }
                break;
            case 9:
                if (t > 9.5f)
                {
                    Debug.Log($"AUTOTEST pad pause open {PauseMenu3D.Open}");
                    if (shotDir != null) ScreenCapture.CaptureScreenshot(Path.Combine(shotDir, "pad_pause.png"));
                    step = 10;
                }
                break;
            case 10:
                // Leaves 1.5 s after the last screenshot before quitting.
                if (t > 11f) Application.Quit();
                break;
        }
    }
}
