/*
 * Runs a brewing station with an on-screen menu. Interact opens the menu and remembers the
 * player's inventory. Clicks in OnGUI move 2 or 3 ingredients from that inventory into the pot,
 * and Brew starts a timer. Update watches that timer until FinishBrew turns the pot into potions,
 * messages, effects and profile stats. pot and potGolden are parallel lists that every add,
 * take-back and return walks together, so they must stay the same length and index-aligned.
 * Closing with no brew running gives the pot back, while a running brew keeps its ingredients and
 * still finishes.
 */
using System.Collections.Generic;
using UnityEngine;

// The central brewing machine. Walk up and press E for the brew menu.
public class Cauldron : MonoBehaviour, IInteractable
{
    static readonly Color IdleColor = new Color(0.2f, 0.75f, 0.65f);
    public float brewSeconds = 2f;
    public float liquidHeight = 0.92f;
    public float liquidRadius = 0.78f;
    /// <summary>
    /// A negative brewStart means idle. Brewing tests for this, and FinishBrew resets it to -1.
    /// </summary>
    float brewStart = -1f;

    readonly List<Ingredient> pot = new List<Ingredient>();
    readonly List<bool> potGolden = new List<bool>();
    bool open, useGolden;
    int openFrame;
    PlayerInventory user;
    MeshRenderer liquid;
    ParticleSystem bubbles;
    Light fireLight, liquidLight;
    Color liquidColor = IdleColor;
    string lastResult;
    Color lastResultColor;
    Vector2 recipeScroll;

    bool Brewing { get { return brewStart >= 0f; } }

    void Start()
    {
        // A thin disc at the liquid surface, which Update spins fast while brewing and slowly
        // otherwise.
        var ld = LowPoly.Part("Liquid", LowPoly.Cyl8, PotionWorld.I.Mat(Color.white, 1f), transform,
            new Vector3(0, liquidHeight - 0.02f, 0), new Vector3(liquidRadius, 0.04f, liquidRadius));
        liquid = ld.GetComponent<MeshRenderer>();
        // Per-instance material so each machine has its own glow color
        liquid.material = new Material(PotionWorld.I.Mat(Color.white, 1f));
        // Bubble emitter at the surface. Update recolours it to the liquid and raises its rate
        // from 10 to 60 while brewing. The second emitter at the base is never changed after
        // creation.
        bubbles = PotionWorld.I.Emitter(transform, new Vector3(0, liquidHeight, 0), IdleColor,
            rate: 10f, life: 0.8f, size: 0.14f, speed: 1f, gravity: -0.1f, radius: 0.55f);
        PotionWorld.I.Emitter(transform, new Vector3(0, 0.05f, 0), new Color(1f, 0.5f, 0.1f),
            rate: 25f, life: 1.4f, size: 0.22f, speed: 0.6f, gravity: -0.2f, radius: 0.35f);

        // Update flickers the fire light between about 2.2 and 3.7 intensity with Perlin noise.
        // The liquid light takes the liquid colour.
        fireLight = new GameObject("FireLight").AddComponent<Light>();
        fireLight.transform.SetParent(transform, false);
        fireLight.transform.localPosition = new Vector3(0, 0.2f, 0);
        fireLight.type = LightType.Point;
        fireLight.color = new Color(1f, 0.55f, 0.2f);
        fireLight.range = 6f;
        liquidLight = new GameObject("LiquidLight").AddComponent<Light>();
        liquidLight.transform.SetParent(transform, false);
        liquidLight.transform.localPosition = new Vector3(0, liquidHeight + 0.6f, 0);
        liquidLight.type = LightType.Point;
        liquidLight.range = 4f;
        liquidLight.intensity = 1.5f;
    }

    public string Prompt(PlayerInventory inv)
    {
        // Returning null while the menu is open hides the prompt.
        return open ? null : "[E] Brew potions";
    }

    public void Interact(PlayerInventory inv)
    {
        user = inv;
        open = true;
        openFrame = Time.frameCount;
        FirstPersonController.MenuOpen = true;
        FirstPersonController.SetCursorLocked(false);
    }

    void Close()
    {
        if (!open) return;
        // Ingredients go back only when no brew is running. A running brew keeps them so
        // FinishBrew can still use them.
        if (!Brewing && user != null) ReturnAll();
        open = false;
        FirstPersonController.MenuOpen = false;
        FirstPersonController.SetCursorLocked(true);
    }

    void ReturnAll()
    {
        for (int i = 0; i < pot.Count; i++)
        {
            // Golden ingredients are counted straight into the golden array, indexed by the
            // ingredient's enum value. Ordinary ones go through AddIngredient.
            if (potGolden[i]) user.golden[(int)pot[i]]++;
            else user.AddIngredient(pot[i], 1);
        }
        pot.Clear(); potGolden.Clear();
    }

    void Update()
    {
        // Liquid color follows the pot
        Color target = IdleColor;
        // The target is the plain average of the ingredient colours, so a red and a blue
        // ingredient give (0.5, 0, 0.5). Any golden one pulls it 40% toward gold, and an empty pot
        // returns to the idle colour.
        if (pot.Count > 0)
        {
            target = Color.black;
            foreach (Ingredient i in pot)
                target += PotionLibrary.Ingredients[i].color / pot.Count;
            if (potGolden.Contains(true)) target = Color.Lerp(target, new Color(1f, 0.8f, 0.3f), 0.4f);
        }
        liquidColor = Color.Lerp(liquidColor, target, Time.deltaTime * 4f);
        liquid.material.SetColor("_BaseColor", liquidColor);
        liquid.material.SetColor("_EmissionColor", liquidColor * (Brewing ? 1.4f : 0.6f));
        liquidLight.color = liquidColor;
        var main = bubbles.main;
        main.startColor = liquidColor;
        var em = bubbles.emission;
        em.rateOverTime = Brewing ? 60f : 10f;
        liquid.transform.localRotation = Quaternion.Euler(0, Time.time * (Brewing ? 400f : 20f), 0);
        fireLight.intensity = 2.2f + Mathf.PerlinNoise(Time.time * 6f, 0f) * 1.5f;

        // This check runs even when the menu is closed, so a brew started before closing still
        // completes.
        if (Brewing && Time.time - brewStart >= brewSeconds) FinishBrew();

        // Close on Esc, B or walking away. The openFrame guard avoids the same press that
        // opened the menu immediately closing it again.
        if (open && Time.frameCount != openFrame)
        {
            // E closes only when no brew is running, while Escape and the pad back button close at
            // any time. The return skips the distance check after a close.
            if (Input.GetKeyDown(KeyCode.Escape) || Pad.BackDown || ((Input.GetKeyDown(KeyCode.E) || Pad.InteractDown) && !Brewing))
            { Close(); return; }
            if (user != null && Vector3.Distance(user.transform.position, transform.position) > 5f)
                Close();
        }
    }

    void Put(Ingredient i)
    {
        // Refuses while brewing, without a user, or once three ingredients are in.
        if (Brewing || user == null || pot.Count >= 3) return;
        // A golden one is taken only when the golden toggle is on and the player has one of this
        // kind. If TakeIngredient fails, nothing enters the pot.
        bool gold = useGolden && user.GoldenCount(i) > 0;
        if (!user.TakeIngredient(i, gold)) return;
        pot.Add(i);
        potGolden.Add(gold);
        SoundFX.Play(SoundFX.Plop, transform.position + Vector3.up, 0.8f);
        PotionWorld.I.Burst(transform.position + Vector3.up * (liquidHeight + 0.1f),
            gold ? new Color(1f, 0.85f, 0.3f) : PotionLibrary.Ingredients[i].color, 16, 2.5f, 0.12f, 0.6f, 1f, true);
        // Clears the previous result so the old message does not sit beside a new mix.
        lastResult = null;
    }

    void TakeBack(int index)
    {
        // Take-back is blocked during a brew so FinishBrew sees the pot it started with.
        if (Brewing || index >= pot.Count) return;
        if (potGolden[index]) user.golden[(int)pot[index]]++;
        else user.AddIngredient(pot[index], 1);
        pot.RemoveAt(index);
        potGolden.RemoveAt(index);
    }

    void StartBrew()
    {
        // Needs at least two ingredients; Update reads the timer afterwards.
        if (Brewing || pot.Count < 2) return;
        brewStart = Time.time;
        lastResult = null;
    }

    void FinishBrew()
    {
        // Resetting brewStart first ends Brewing before the pot is emptied.
        brewStart = -1f;
        // Three ingredients use the three-argument recipe lookup; otherwise only the first two are
        // passed.
        PotionType result = pot.Count == 3 ? PotionLibrary.Brew(pot[0], pot[1], pot[2])
                                           : PotionLibrary.Brew(pot[0], pot[1]);
        // One golden ingredient is enough to make the whole batch golden.
        bool gold = potGolden.Contains(true);
        pot.Clear(); potGolden.Clear();
        Vector3 splash = transform.position + Vector3.up * (liquidHeight + 0.2f);

        // A failed mix still uses up the ingredients, since the pot was cleared above.
        if (result == PotionType.None)
        {
            lastResult = "Sludge! That mix does not work.";
            lastResultColor = new Color(0.6f, 0.55f, 0.4f);
            PotionWorld.I.Burst(splash, new Color(0.25f, 0.22f, 0.15f), 50, 4f, 0.35f, 1.4f, -0.4f, true);
            SoundFX.Play(SoundFX.Sludge, splash, 0.9f);
            return;
        }

        PotionInfo info = PotionLibrary.Get(result);
        // known.Add returning true marks a recipe brewed for the first time. With no user nothing
        // is added, and the whole batch counts as kept.
        bool firstTime = user != null && user.known.Add(result);
        int dropped = user != null ? user.AddPotion(result, PotionLibrary.PotionsPerBrew, gold) : 0;
        // kept is the batch size minus what AddPotion reports it could not place. With a batch of
        // 3 and 1 dropped, the message reads "2x Name (hotbar full, 1 lost)".
        int kept = PotionLibrary.PotionsPerBrew - dropped;
        lastResult = (firstTime ? (info.secret ? "SECRET RECIPE! " : "New recipe! ") : "")
            + kept + "x " + (gold ? "Golden " : "") + info.name + (dropped > 0 ? " (hotbar full, " + dropped + " lost)" : "");
        lastResultColor = gold ? new Color(1f, 0.85f, 0.3f) : info.color;

        PotionWorld.I.Burst(splash, info.color, 70, 5f, 0.2f, 1.2f, -0.3f, true);
        PotionWorld.I.Burst(splash, gold ? new Color(1f, 0.85f, 0.3f) : Color.white, 20, 3f, 0.1f, 0.8f, -0.5f, true);
        SoundFX.Play(SoundFX.Brew, splash, 0.9f);
        PlayerHUD.Toast(lastResult, lastResultColor);
        Profile.Count("brew", 1);
        Profile.UsePotion(result);
        // The secret is stored and counted only once per profile, keyed by the potion's enum name.
        if (firstTime && info.secret && !Profile.Data.secrets.Contains(result.ToString()))
        {
            Profile.Data.secrets.Add(result.ToString());
            Profile.Count("secret_found", 1);
            PlayerHUD.Banner("Secret recipe found!", info.name + " - " + info.splashText, new Color(1f, 0.6f, 1f));
        }
        var me = Combatant.Local;
        if (me != null) me.GetComponent<PlayerNet>()?.PlayAnim(WizardAnim.Cheer);
    }

    void OnGUI()
    {
        if (!open || user == null) return;
        UI.Init();
        // The centred panel is at most 900 by 600 and keeps a 20-pixel margin on smaller screens.
        // It splits into two equal columns with 20-pixel gaps.
        float w = Mathf.Min(900, Screen.width - 40), h = Mathf.Min(600, Screen.height - 40);
        Rect panel = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
        UI.Panel(panel);
        GUI.Label(new Rect(panel.x + 20, panel.y + 14, w - 40, 34), "Cauldron", UI.Title);
        if (GUI.Button(new Rect(panel.xMax - 110, panel.y + 16, 90, 30), "Close", UI.Button)) Close();

        float col = (w - 60) / 2f;
        Rect left = new Rect(panel.x + 20, panel.y + 60, col, h - 80);
        Rect right = new Rect(left.xMax + 20, left.y, col, left.height);

        // ---- Ingredients ----
        string gmode = useGolden ? "Using GOLDEN ingredients (stronger potions)" : "Use golden ingredients: off";
        var toggle = new GUIStyle(UI.Button) { fontSize = 13 };
        toggle.normal.textColor = useGolden ? new Color(1f, 0.85f, 0.3f) : Color.white;
        if (GUI.Button(new Rect(left.x, left.y, col, 26), gmode, toggle)) useGolden = !useGolden;
        GUI.Label(new Rect(left.x, left.y + 32, col, 22), "YOUR INGREDIENTS  (click to add, 2 or 3)", UI.Small);
        int i = 0;
        float colW = (col - 10) / 2f, rowH = 34f;
        foreach (Ingredient ing in System.Enum.GetValues(typeof(Ingredient)))
        {
            IngredientInfo info = PotionLibrary.Ingredients[ing];
            // Ingredients fill a two-column grid: index i goes to column i % 2 and row i / 2, with
            // rows 40 pixels apart.
            Rect cell = new Rect(left.x + (i % 2) * (colW + 10), left.y + 58 + (i / 2) * (rowH + 6), colW, rowH);
            int count = user.Count(ing), gold = user.GoldenCount(ing);
            // have depends on the toggle, so with golden on, only golden stock enables a button.
            bool have = useGolden ? gold > 0 : count > 0;
            // GUI.enabled is reset straight after the button so that only the button is greyed
            // out.
            GUI.enabled = have && !Brewing && pot.Count < 3;
            if (GUI.Button(cell, "", UI.Button)) Put(ing);
            GUI.enabled = true;
            UI.Swatch(new Rect(cell.x + 10, cell.y + 8, 18, 18), info.color, have ? 1 : 0.3f);
            GUI.Label(new Rect(cell.x + 36, cell.y + 2, cell.width - 90, cell.height - 4), info.name, UI.Body);
            var style = new GUIStyle(UI.BodyRight) { fontSize = 13 };
            if (gold > 0) style.normal.textColor = new Color(1f, 0.85f, 0.3f);
            GUI.Label(new Rect(cell.xMax - 70, cell.y + 2, 62, cell.height - 4), "x" + count + (gold > 0 ? "  *" + gold : ""), style);
            i++;
        }

        // ---- Pot ----
        float by = left.y + 58 + Mathf.CeilToInt(System.Enum.GetValues(typeof(Ingredient)).Length / 2f) * (rowH + 6) + 8;
        GUI.Label(new Rect(left.x, by, col, 22), "IN THE CAULDRON  (click to take back)", UI.Small);
        float slotW = (col - 20) / 3f;
        for (int sIdx = 0; sIdx < 3; sIdx++)
        {
            Rect slot = new Rect(left.x + sIdx * (slotW + 10), by + 24, slotW, 46);
            // All three slots are drawn as buttons, but a click only acts on a filled slot.
            bool clicked = GUI.Button(slot, "", UI.Button);
            if (sIdx < pot.Count)
            {
                IngredientInfo info = PotionLibrary.Ingredients[pot[sIdx]];
                UI.Swatch(new Rect(slot.x + 8, slot.y + 14, 16, 16), potGolden[sIdx] ? new Color(1f, 0.85f, 0.3f) : info.color, 1);
                GUI.Label(new Rect(slot.x + 30, slot.y + 2, slot.width - 34, slot.height - 4), (potGolden[sIdx] ? "Golden " : "") + info.name, UI.Body);
                if (clicked) TakeBack(sIdx);
            }
            else
            {
                // Only the third slot is optional, matching StartBrew's two-ingredient minimum.
                GUI.Label(new Rect(slot.x + 10, slot.y + 2, slot.width - 14, slot.height - 4), sIdx == 2 ? "(optional)" : "empty", UI.Faint);
            }
        }
        Rect go = new Rect(left.x, by + 80, col, 46);
        if (Brewing)
            UI.Bar(go, Mathf.Clamp01((Time.time - brewStart) / brewSeconds), liquidColor, "Brewing...");
        else
        {
            GUI.enabled = pot.Count >= 2;
            if (GUI.Button(go, "Brew", UI.BigButton)) StartBrew();
            GUI.enabled = true;
        }
        if (lastResult != null)
        {
            // GUI.color is saved and restored so the tint applies only to the result line.
            var c = GUI.color; GUI.color = lastResultColor;
            GUI.Label(new Rect(left.x, go.yMax + 6, col, 40), lastResult, UI.Body);
            GUI.color = c;
        }

        // ---- Recipe book ----
        int found = 0;
        foreach (PotionInfo p in PotionLibrary.Potions) if (user.known.Contains(p.type)) found++;
        GUI.Label(new Rect(right.x, right.y, col, 22), "RECIPE BOOK  " + found + " / " + PotionLibrary.Potions.Count, UI.Small);
        Rect listArea = new Rect(right.x, right.y + 26, col, right.height - 26);
        // Content is 56 pixels per potion (a 50-pixel row plus a gap). It is 18 pixels narrower
        // than the list to leave room for the forced vertical scrollbar.
        Rect content = new Rect(0, 0, col - 18, PotionLibrary.Potions.Count * 56);
        recipeScroll = GUI.BeginScrollView(listArea, recipeScroll, content, false, true);
        float ry = 0f, rw = col - 18;
        foreach (PotionInfo p in PotionLibrary.Potions)
        {
            bool known = user.known.Contains(p.type);
            Rect row = new Rect(0, ry, rw, 50);
            UI.Fill(row, p.secret ? new Color(1f, 0.6f, 1f, 0.08f) : new Color(1, 1, 1, 0.04f));
            UI.Swatch(new Rect(row.x + 8, row.y + 15, 20, 20), p.color, known ? 1f : 0.35f);
            string a = PotionLibrary.Ingredients[p.a].name, b = PotionLibrary.Ingredients[p.b].name;
            // Unknown secret recipes hide both name and ingredients. Unknown ordinary ones show
            // the name and the first ingredient.
            string title = known ? p.name : (p.secret ? "??? Secret recipe" : p.name + "  (unknown)");
            if (known)
            {
                int m = Profile.MasteryTier(p.type);
                // Mastery shows as a five-character meter: m stars followed by dashes.
                title += "   " + new string('*', m) + new string('-', 5 - m);
            }
            GUI.Label(new Rect(row.x + 36, row.y + 3, rw - 40, 22), title, UI.Body);
            // Known secret recipes also list their third ingredient, c.
            string sub = known ? (a + " + " + b + (p.secret ? " + " + PotionLibrary.Ingredients[p.c].name : "") + "  ·  " + p.splashText)
                               : (p.secret ? "3 ingredients - try strange mixes!" : a + " + ???");
            GUI.Label(new Rect(row.x + 36, row.y + 25, rw - 40, 20), sub, UI.Small);
            ry += 56;
        }
        GUI.EndScrollView();
    }
}
