using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;

/// Controller input for everything (Xbox / PlayStation / Switch style) plus an
/// on-screen mouse cursor driven by the left stick while a pad is in use. The HUD is
/// built for mouse, and the cursor driver keeps the game playable from a pad.
public class Pad : MonoBehaviour
{
    public enum Style { Xbox, PlayStation, Switch }

    public static Pad I;
    public static bool UsingPad { get; private set; }

    /// Which face-button family the attached pad reports, for prompts.
    public static Style CurrentStyle
    {
        get
        {
            var g = Gamepad.current;
            // Any other pad, or no pad at all, reports Xbox.
            if (g is UnityEngine.InputSystem.DualShock.DualShockGamepad) return Style.PlayStation;
            if (g is UnityEngine.InputSystem.Switch.SwitchProControllerHID) return Style.Switch;
            return Style.Xbox;
        }
    }

    static Gamepad G => Gamepad.current;

    public static Vector2 Move => G == null ? Vector2.zero : Dead(G.leftStick.ReadValue());
    public static Vector2 Look => G == null ? Vector2.zero : Curve(Dead(G.rightStick.ReadValue()));

    public static bool JumpDown => G != null && G.buttonSouth.wasPressedThisFrame;
    public static bool Jump => G != null && G.buttonSouth.isPressed;
    public static bool Crouch => G != null && G.rightStickButton.isPressed;
    public static bool DashDown => G != null && G.buttonEast.wasPressedThisFrame;
    public static bool SprintToggleDown => G != null && G.leftStickButton.wasPressedThisFrame;
    public static bool InteractDown => G != null && G.buttonWest.wasPressedThisFrame;
    public static bool WandDown => G != null && G.buttonNorth.wasPressedThisFrame;
    public static bool FireDown => G != null && G.rightTrigger.wasPressedThisFrame;
    public static bool Fire => G != null && G.rightTrigger.isPressed;
    public static bool AltDown => G != null && G.leftTrigger.wasPressedThisFrame;
    public static bool Alt => G != null && G.leftTrigger.isPressed;
    public static bool NextDown => G != null && G.rightShoulder.wasPressedThisFrame;
    public static bool PrevDown => G != null && G.leftShoulder.wasPressedThisFrame;
    public static bool PauseDown => G != null && G.startButton.wasPressedThisFrame;
    public static bool Scoreboard => G != null && G.selectButton.isPressed;
    public static bool Talk => G != null && G.dpad.down.isPressed;

    // Menu navigation (dialog, pickers).
    public static bool ConfirmDown => G != null && G.buttonSouth.wasPressedThisFrame;
    /// <summary>
    /// Menus share buttons with gameplay: Back uses Dash's button and Confirm uses Jump's. Yes and
    /// Up both read D-pad up, and Down shares D-pad down with Talk.
    /// </summary>
    public static bool BackDown => G != null && G.buttonEast.wasPressedThisFrame;
    public static bool YesDown => G != null && G.dpad.up.wasPressedThisFrame;
    public static bool NoDown => G != null && G.dpad.left.wasPressedThisFrame;
    public static bool SkipDown => G != null && G.selectButton.wasPressedThisFrame;
    public static bool UpDown => G != null && G.dpad.up.wasPressedThisFrame;
    public static bool DownDown => G != null && G.dpad.down.wasPressedThisFrame;

    static Vector2 Dead(Vector2 v)
    {
        float m = v.magnitude;
        // Radial deadzone of 0.15, rescaled to 0..1 and keeping direction. Magnitude 0.575 becomes
        // 0.5, and full tilt stays 1.
        if (m < 0.15f) return Vector2.zero;
        return v / m * Mathf.Clamp01((m - 0.15f) / 0.85f);
    }

    /// <summary>
    /// Squares the magnitude and keeps the direction: 0.5 becomes 0.25, and 1 stays 1.
    /// </summary>
    static Vector2 Curve(Vector2 v) => v * v.magnitude;

    /// Convert an action name to what the attached controller calls its button,
    /// for on-screen prompts.
    public static string Name(string action)
    {
        var s = CurrentStyle;
        bool ps = s == Style.PlayStation, sw = s == Style.Switch;
        switch (action)
        {
            // On the Switch family the labels are swapped: the south button is "B", east is "A",
            // west is "Y", and north is "X".
            case "jump": return ps ? "CROSS" : sw ? "B" : "A";
            case "back": return ps ? "CIRCLE" : sw ? "A" : "B";
            case "dash": return ps ? "CIRCLE" : sw ? "A" : "B";
            case "crouch": return ps ? "R3" : sw ? "RS" : "R3";
            case "interact": return ps ? "SQUARE" : sw ? "Y" : "X";
            case "wand": return ps ? "TRIANGLE" : sw ? "X" : "Y";
            case "fire": return ps ? "R2" : sw ? "ZR" : "RT";
            case "alt": return ps ? "L2" : sw ? "ZL" : "LT";
            case "next": return ps ? "R1" : sw ? "R" : "RB";
            case "prev": return ps ? "L1" : sw ? "L" : "LB";
            case "pause": return ps ? "OPTIONS" : sw ? "+" : "MENU";
            case "score": return ps ? "SHARE" : sw ? "-" : "VIEW";
            case "talk": return "D-PAD DOWN";
            case "yes": return "D-PAD UP";
            case "no": return "D-PAD LEFT";
            // Unknown actions are returned unchanged.
            default: return action;
        }
    }

    /// Swap keyboard prompts inside text fragments for the pad's buttons (only
    /// when a pad is the device in use).
    public static string Localize(string text)
    {
        // Only exact fragments are replaced, and any other text passes through unchanged.
        if (!UsingPad || string.IsNullOrEmpty(text)) return text;
        return text
            .Replace("[E]", "[" + Name("interact") + "]")
            .Replace("[Y] Accept", "[" + Name("yes") + "] Accept")
            .Replace("[N] Decline", "[" + Name("no") + "] Decline")
            .Replace("Q = back to potions", Name("wand") + " = back to potions")
            .Replace("(hold Tab)", "(hold " + Name("score") + ")")
            .Replace("Hold V to talk", "Hold " + Name("talk") + " to talk");
    }

    /// Controller rumble; overlapping calls keep the strongest motor speeds.
    static float rumbleUntil, rumbleLow, rumbleHigh;
    public static void Rumble(float low, float high, float seconds)
    {
        if (G == null || !UsingPad || !GameSettings.Vibration) return;
        // While a rumble is running, each motor keeps the stronger of the old and new speed. After
        // it lapses, the new call starts fresh. The end time only ever extends: a 0.2 s call
        // during a longer rumble does not shorten it.
        rumbleLow = Mathf.Max(low, Time.unscaledTime < rumbleUntil ? rumbleLow : 0f);
        rumbleHigh = Mathf.Max(high, Time.unscaledTime < rumbleUntil ? rumbleHigh : 0f);
        rumbleUntil = Mathf.Max(rumbleUntil, Time.unscaledTime + seconds);
        G.SetMotorSpeeds(Mathf.Clamp01(rumbleLow), Mathf.Clamp01(rumbleHigh));
    }

    // --- Windows mouse injection for the virtual cursor ---
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, uint dx, uint dy, int data, System.UIntPtr extra);
    /// <summary>
    /// mouse_event flags for left button down, left button up, and wheel.
    /// </summary>
    const uint LeftDown = 0x0002, LeftUp = 0x0004, Wheel = 0x0800;

    Vector2 cursor;
    bool cursorInit;
    float scrollAcc;

    void Awake() { I = this; }

    void Update()
    {
        // Who's holding the controller right now?
        var g = G;
        if (g != null)
        {
            // The 0.3 threshold on the raw sticks keeps light drift from claiming the pad.
            if (g.leftStick.ReadValue().magnitude > 0.3f || g.rightStick.ReadValue().magnitude > 0.3f
                || g.buttonSouth.wasPressedThisFrame || g.buttonEast.wasPressedThisFrame
                || g.buttonWest.wasPressedThisFrame || g.buttonNorth.wasPressedThisFrame
                || g.rightTrigger.wasPressedThisFrame || g.leftTrigger.wasPressedThisFrame
                || g.startButton.wasPressedThisFrame)
                UsingPad = true;
        }
        // ...and switch back as soon as a real mouse moves or a key is pressed.
        var mouse = Mouse.current;
        var kb = Keyboard.current;
        // Mouse movement over 2 px (squared 4), a left click, or any key returns control to mouse
        // and keyboard. This check runs after the pad check, so it wins when both happen in one
        // frame. A left click while the pad's south button is held is the pad's own injected click.
        if ((mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 4f
                || (mouse.leftButton.wasPressedThisFrame && !(g != null && g.buttonSouth.isPressed))))
            || (kb != null && kb.anyKey.wasPressedThisFrame))
            UsingPad = false;

        // Stop the motors once a rumble lapses.
        if (Time.unscaledTime > rumbleUntil && rumbleUntil > 0f)
        {
            // Zeroing the end time means the motors are stopped once, not on every frame.
            rumbleUntil = 0f;
            g?.SetMotorSpeeds(0, 0);
        }

        // Resetting cursorInit makes the next pad session resync to the real mouse position.
        if (g == null || !UsingPad || Cursor.lockState == CursorLockMode.Locked || !Application.isFocused)
        {
            cursorInit = false;
            return;
        }

        // First frame of controller use: start the cursor where the real mouse is.
        if (!cursorInit)
        {
            cursor = Input.mousePosition;
            cursorInit = true;
        }

        // Move the OS cursor with the left stick (speed grows with how far it's pushed)
        // so the game's normal mouse handling -- HUD hover, clicks -- just works.
        Vector2 move = Dead(g.leftStick.ReadValue());
        // Speed is 500 to 1500 px/s at 1080 pixels tall and scales with the screen height. At 2160
        // pixels it is 1000 to 3000.
        float speed = Mathf.Lerp(500f, 1500f, move.magnitude) * Screen.height / 1080f;
        if (move.sqrMagnitude > 0f)
        {
            // Stick magnitude is applied twice, once in speed and once here. At half tilt on a
            // 1080-pixel screen: 0.5 × 0.5 × 1000 = 250 px/s.
            cursor += move * move.magnitude * speed * Time.unscaledDeltaTime;
            cursor.x = Mathf.Clamp(cursor.x, 0f, Screen.width - 1);
            cursor.y = Mathf.Clamp(cursor.y, 0f, Screen.height - 1);
            mouse?.WarpCursorPosition(cursor);
        }
        else
        {
            // Track the real hardware cursor while the stick rests, so the pad's
            // first push starts from wherever the mouse actually is.
            cursor = Input.mousePosition;
        }

        // Inject the click and scroll as real mouse events.
        try
        {
            // Press and release are sent as an OS left click. The same press also fires
            // ConfirmDown and JumpDown for other readers.
            if (g.buttonSouth.wasPressedThisFrame) mouse_event(LeftDown, 0, 0, 0, System.UIntPtr.Zero);
            if (g.buttonSouth.wasReleasedThisFrame) mouse_event(LeftUp, 0, 0, 0, System.UIntPtr.Zero);
            float sy = Dead(g.rightStick.ReadValue()).y;
            // Full tilt scrolls 8 notches/s. The fraction carries over, and the cast truncates
            // toward zero, so up and down behave alike.
            scrollAcc += sy * Time.unscaledDeltaTime * 8f;
            if (Mathf.Abs(scrollAcc) >= 1f)
            {
                int notches = (int)scrollAcc;
                scrollAcc -= notches;
                // Each notch is sent as 120 units of wheel data.
                mouse_event(Wheel, 0, 0, notches * 120, System.UIntPtr.Zero);
            }
        }
        catch (System.Exception) { /* user32 unavailable (non-Windows) -- ignore */ }
    }

    /// Point the pad cursor at a screen position (y measured from the bottom, like
    /// Input.mousePosition).
    public static void PointAt(Vector2 screenPos)
    {
        if (I == null) return;
        I.cursor = screenPos;
        // Marked as initialized so Update does not overwrite the position with the old mouse
        // position.
        I.cursorInit = true;
        Mouse.current?.WarpCursorPosition(screenPos);
    }

    /// <summary>
    /// Motors are stopped whenever this is disabled or the app quits, so a pending rumble cannot
    /// keep running.
    /// </summary>
    void OnDisable() => Gamepad.current?.SetMotorSpeeds(0, 0);
    void OnApplicationQuit() => Gamepad.current?.SetMotorSpeeds(0, 0);

    void OnGUI()
    {
        // Drawn on top of other GUI; draws nothing while the real hardware cursor is in use.
        GUI.depth = -1000;
        if (!UsingPad || Cursor.lockState == CursorLockMode.Locked) return;
        var ev = UnityEngine.Event.current;
        if (ev.type != EventType.Repaint) return;

        // GUI y is measured from the top and mouse y from the bottom, so y is flipped.
        Vector2 p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        // The ring's half-size pulses between 12 and 16 px, about once a second.
        float breathe = 14f + Mathf.Sin(Time.unscaledTime * 6f) * 2f;
        UI.Row(new Rect(p.x - breathe, p.y - breathe, breathe * 2, breathe * 2), new Color(1f, 0.8f, 0.35f, 0.35f));
        UI.Row(new Rect(p.x - 4f, p.y - 4f, 8f, 8f), new Color(1f, 0.95f, 0.8f, 0.95f));
    }
}
