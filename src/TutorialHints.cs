/*
 * Walks a new wizard through six steps drawn in an OnGUI panel. Each step reads a profile stat
 * when it begins and advances once that count has risen by the step's need, so anything done
 * before the step doesn't count. Update starts, advances and finishes the steps, while OnGUI only
 * draws the current one. Finishing or skipping counts tutorial_done, which Done checks so the
 * tutorial never starts again.
 */
using UnityEngine;

// Step-by-step training for brand-new wizards. It runs until the wizard finishes or skips it,
// and then never shows again.
public class TutorialHints : MonoBehaviour
{
    struct Step
    {
        public string title, text;
        public string stat;
        public int need;
    }

    /// <summary>
    /// Stat names starting with '#' aren't profile stats; CountOf and Progress handle them by hand.
    /// </summary>
    static readonly Step[] Steps =
    {
        new Step{ title = "Welcome, Wizard!",     text = "Look around with the MOUSE and walk with W A S D. Jump with SPACE.", stat = "#move",       need = 1 },
        new Step{ title = "Gather ingredients",   text = "Walk to a glowing plant, mushroom or crystal and press E to pick it up.", stat = "gather", need = 2 },
        new Step{ title = "Brew a potion",        text = "Go to a bubbling cauldron, press E, drop in two ingredients and brew!", stat = "brew",     need = 1 },
        new Step{ title = "Throw it!",            text = "Pick a potion with 1-9. LEFT CLICK throws it, HOLD RIGHT CLICK drinks it.", stat = "#throwdrink", need = 1 },
        new Step{ title = "Your magic wand",      text = "Press Q to take out your wand. LEFT CLICK casts, 1-5 picks a spell.", stat = "cast",   need = 3 },
        new Step{ title = "Knock 'em over",       text = "Hit a training dummy (or a friend) with potions and spells!", stat = "hit",            need = 3 },
    };

    int step = -1;
    int baseCount;
    Vector3 startPos;
    float stepStart;
    float doneUntil = -1f;

    /// <summary>
    /// Also true while no profile is loaded, which pauses and hides the tutorial until one is.
    /// </summary>
    bool Done => Profile.Data == null || Profile.Stat("tutorial_done") > 0;

    void Update()
    {
        var lb = Lobby.I;
        if (lb == null || !lb.Playing || PartyManager.InLobby || Combatant.Local == null || Done) return;
        // A step of -1 means not started, which is also where Finish leaves it.
        if (step < 0) Begin(0);
        // Skipping still marks the tutorial done, just without the gold reward.
        if ((Input.GetKeyDown(KeyCode.Backspace) || Pad.SkipDown) && !FirstPersonController.MenuOpen) { Finish(false); return; }
        // For example, on the gather step with a gather count of 7 at its start, the count must
        // reach 9 before the next step begins.
        if (Progress() >= Steps[step].need)
        {
            SoundFX.Play2D(SoundFX.Pickup, 0.6f);
            if (step + 1 >= Steps.Length) Finish(true); else Begin(step + 1);
        }
    }

    void Begin(int i)
    {
        step = i; stepStart = Time.time;
        // This baseline is what Progress subtracts.
        baseCount = CountOf(Steps[i].stat);
        if (Combatant.Local != null) startPos = Combatant.Local.transform.position;
    }

    int CountOf(string stat)
    {
        // Movement has no profile stat; Progress measures it as distance from startPos instead.
        if (stat == "#move") return 0;
        // Either throwing or drinking satisfies the step, so the two counts are summed.
        if (stat == "#throwdrink") return Profile.Stat("throw") + Profile.Stat("drink");
        return Profile.Stat(stat);
    }

    int Progress()
    {
        var s = Steps[step];
        if (s.stat == "#move")
            return (Combatant.Local != null && (Combatant.Local.transform.position - startPos).magnitude > 5f) ? 1 : 0;
        return CountOf(s.stat) - baseCount;
    }

    void Finish(bool reward)
    {
        Profile.Count("tutorial_done", 1);
        if (reward)
        {
            Profile.AddGold(100);
            PlayerHUD.Banner("Tutorial complete!", "+100 gold  -  now explore the Wild Lands, duel friends and level up!", new Color(1f, 0.8f, 0.3f));
            SoundFX.Play2D(SoundFX.Win, 0.6f);
        }
        doneUntil = Time.time + 0.1f;
        step = -1;
    }

    /// <summary>
    /// Gamepad wording for each step, indexed in the same order as Steps; the last step needs no
    /// button names, so the default covers it.
    /// </summary>
    static string PadText(int i)
    {
        switch (i)
        {
            case 0: return "Look around with the RIGHT STICK, walk with the LEFT STICK. Jump with " + Pad.Name("jump") + ".";
            case 1: return "Walk to a glowing plant, mushroom or crystal and press " + Pad.Name("interact") + " to pick it up.";
            case 2: return "Go to a bubbling cauldron, press " + Pad.Name("interact") + ", drop in two ingredients and brew!";
            case 3: return Pad.Name("prev") + " / " + Pad.Name("next") + " pick a potion. " + Pad.Name("fire") + " throws it, hold " + Pad.Name("alt") + " to drink.";
            case 4: return "Press " + Pad.Name("wand") + " for your wand. " + Pad.Name("fire") + " casts, " + Pad.Name("prev") + " / " + Pad.Name("next") + " pick a spell.";
            default: return "Hit a training dummy (or a friend) with potions and spells!";
        }
    }

    void OnGUI()
    {
        if (step < 0 || Done) return;
        if (PauseMenu3D.Open || FirstPersonController.MenuOpen || Lobby.CleanShots || Spectator.Active) return;
        var lb = Lobby.I; if (lb == null || !lb.Playing || PartyManager.InLobby) return;
        UI.Init();
        var s = Steps[step];
        float w = Screen.width, panelW = Mathf.Min(560f, w - 40f), panelH = 104f;
        // Over the first 0.25 s of a step, slide goes from 0 to 1, dropping the panel 40 px into
        // place.
        float slide = Mathf.Clamp01((Time.time - stepStart) * 4f);
        // The panel sits lower for 2 s after the HUD shows its mode line, so the two don't
        // overlap.
        float top = Time.time - PlayerHUD.ModeLineTime < 2f ? 104f : 48f;
        var rect = new Rect((w - panelW) / 2f, top - (1f - slide) * 40f, panelW, panelH);
        UI.Panel(rect);
        var stepStyle = new GUIStyle(UI.Small){ fontSize = 12 }; stepStyle.normal.textColor = UI.Gold;
        GUI.Label(new Rect(rect.x + 20, rect.y + 10, 200, 18), $"TUTORIAL  {step + 1} / {Steps.Length}", stepStyle);
        GUI.Label(new Rect(rect.xMax - 220, rect.y + 10, 200, 18), (Pad.UsingPad ? Pad.Name("score") : "Backspace") + " = skip",
                  new GUIStyle(UI.Small){ alignment = TextAnchor.UpperRight });
        GUI.Label(new Rect(rect.x + 20, rect.y + 28, panelW - 40, 26), s.title,
                  new GUIStyle(UI.Title){ fontSize = 22, alignment = TextAnchor.MiddleLeft });
        GUI.Label(new Rect(rect.x + 20, rect.y + 56, panelW - 40, 40), Pad.UsingPad ? PadText(step) : s.text,
                  new GUIStyle(UI.Body){ fontSize = 15 });
        // One dot per step, 18 px apart and centred: 6 steps span 108 px, so the first dot starts
        // 54 px left of centre. Finished steps are green, the current one gold, and later ones
        // faint.
        for (int i = 0; i < Steps.Length; i++)
            UI.Row(new Rect(rect.x + panelW / 2 - Steps.Length * 9 + i * 18, rect.yMax - 10, 12, 5),
                   i < step ? new Color(0.5f, 0.95f, 0.5f) : (i == step ? UI.Gold : new Color(1, 1, 1, 0.2f)));
    }
}
