using System.Collections;
using UnityEngine;

/// <summary>
/// Runs coroutines on a persistent object so things like Fun Mode
/// keep running after the wizard that triggered them is dead.
/// </summary>
public class FunRunner : MonoBehaviour
{
    public static FunRunner I;
    /// <summary>
    /// A single instance is expected. If another awakes, it takes over I.
    /// </summary>
    void Awake() { I = this; }

    float nextEmote;

    void Update()
    {
        EmoteInput();
    }

    void OnGUI()
    {
        CreamScreen.Draw();
        AwardsUI.Draw();
        FailCam.DrawGUI();
    }

    // T = dance, G = laugh, B = taunt.
    void EmoteInput()
    {
        var me = Combatant.Local;
        var lobby = Lobby.I;
        // Emotes are blocked while dead, in the lobby, spectating, or outside a running match.
        if (me == null || lobby == null || !lobby.Playing || me.Dead || PartyManager.InLobby || Spectator.Active) return;
        // A menu open or an unlocked cursor means input belongs to the UI.
        if (FirstPersonController.MenuOpen || Cursor.lockState != CursorLockMode.Locked) return;
        var pn = me.GetComponent<PlayerNet>();
        if (pn == null) return;
        // D-pad shortcuts: Right = dance, Left = laugh
        var pad = UnityEngine.InputSystem.Gamepad.current;
        bool padD = pad != null && pad.dpad.right.wasPressedThisFrame;
        // D-pad left does not laugh while a duel prompt is showing.
        bool padL = pad != null && pad.dpad.left.wasPressedThisFrame && DuelManager.PromptFrom == null;
        // All three emotes share one cooldown, 1.5 s after a dance and 1.2 s after the others.
        // Only one fires per frame, with T checked before G and G before B.
        if (Time.time > nextEmote)
        {
            if (Input.GetKeyDown(KeyCode.T) || padD)
            {
                nextEmote = Time.time + 1.5f;
                pn.Emote(WizardAnim.Dance, Lines.Dance());
            }
            else if (Input.GetKeyDown(KeyCode.G) || padL)
            {
                nextEmote = Time.time + 1.2f;
                pn.Emote(WizardAnim.Laugh, Lines.Laugh());
            }
            else if (Input.GetKeyDown(KeyCode.B))
            {
                nextEmote = Time.time + 1.2f;
                pn.Emote(WizardAnim.Taunt, Lines.Taunt());
            }
        }

        // F = yeet your own hat off. On the pad it's the interact button, but only while
        // no interaction prompt is showing — that prompt owns the button then.
        var interactor = me.GetComponent<PlayerInteractor>();
        // Yeeting is outside the emote cooldown, so it fires on every press.
        bool padYeet = Pad.InteractDown && (interactor == null || interactor.CurrentPrompt == null);
        if (Input.GetKeyDown(KeyCode.F) || padYeet) pn.Yeet();
    }

    /// <summary>
    /// Coroutines started here stop only if this runner's object is destroyed.
    /// </summary>
    public void Run(IEnumerator c) { StartCoroutine(c); }
}

public static class Lines
{
    static readonly string[] Fly = { "WHEEEE!", "MY BEARD!", "NOT AGAIN!", "I REGRET NOTHING!", "MOOOOM!",
                               "WORTH IT!", "I CAN FLYYY!", "THIS IS FINE!", "TELL MY CAT...!", "AAAAAAH!", "MY KNEES!", "BYEEE!" };
    static readonly string[] Dances = { "OH YEAH!", "WATCH THIS!", "DISCO TIME!", "SMOOTH!", "*funky noises*" };
    static readonly string[] Laughs = { "HAHAHA!", "HEHEHE!", "LOOOL!", "HAHA, NOOB!", "*wheezes*" };
    static readonly string[] Taunts = { "COME AT ME!", "IS THAT ALL?", "TOO SLOW!", "BRING IT!", "I'M RIGHT HERE!" };
    /// <summary>
    /// Random.Range with ints excludes the max, so every line can be picked and the index never
    /// overruns.
    /// </summary>
    public static string FlyLine() { return Fly[Random.Range(0, Fly.Length)]; }
    public static string Dance() { return Dances[Random.Range(0, Dances.Length)]; }
    public static string Laugh() { return Laughs[Random.Range(0, Laughs.Length)]; }
    public static string Taunt() { return Taunts[Random.Range(0, Taunts.Length)]; }
}
