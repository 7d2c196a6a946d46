using System.Collections.Generic;
using UnityEngine;

/// <summary>One quickbar slot: a potion type, how many of it, and whether they are golden.</summary>
[System.Serializable]
public class PotionStack
{
    public PotionType type;
    public int count;
    public bool golden;
    public bool Empty => type == PotionType.None || count <= 0;
}

/// <summary>
/// Minimal player state for the loop: ingredient counts, potion slots, known recipes.
/// Hand this to whatever UI/loot system you like — it's plain data.
/// </summary>
public class PlayerInventory : MonoBehaviour
{
    public int[] ingredients = new int[16];           // index by Ingredient; scarce (non-golden) grades
    public int[] golden = new int[16];                // golden grades — separate, rarer pool
    public PotionStack[] slots = new PotionStack[PotionLibrary.SlotCount];  // 5 quickbar slots
    public int selected;                              // quickbar index
    public readonly HashSet<PotionType> known = new HashSet<PotionType> { PotionType.Healing, PotionType.Fire, PotionType.Gust };

    [Header("Start kit (first game only)")]
    public int startHealing = 2, startFire = 3, startGust = 2;

    void Awake()
    {
        // Grow short serialized arrays so every Ingredient index up to 15 is valid; Resize keeps
        // the existing counts.
        if (ingredients == null || ingredients.Length < 16) System.Array.Resize(ref ingredients, 16);
        if (golden == null || golden.Length < 16) System.Array.Resize(ref golden, 16);
        for (int i = 0; i < slots.Length; i++) if (slots[i] == null) slots[i] = new PotionStack();
    }

    public void LoadFromProfile()
    {
        var d = Profile.Data;
        // No saved slots and no known recipes means a fresh game. Only the kit is handed out, and
        // saved ingredients are not read.
        if (d.slots.Count == 0 && d.knownRecipes.Count == 0)
        {
            // Fresh game — hand out the starting kit.
            AddPotion(PotionType.Fire, startFire);
            AddPotion(PotionType.Gust, startGust);
            AddPotion(PotionType.Healing, startHealing);
            return;
        }
        for (int i = 0; i < ingredients.Length && i < d.ingredients.Length; i++) ingredients[i] = d.ingredients[i];
        for (int i = 0; i < golden.Length && i < d.golden.Length; i++) golden[i] = d.golden[i];
        for (int i = 0; i < slots.Length && i < d.slots.Count; i++)
        {
            slots[i].type = (PotionType)d.slots[i].type;
            slots[i].count = d.slots[i].count;
            slots[i].golden = d.slots[i].golden;
        }
        // Saved recipes are added to the three defaults, and none is removed.
        foreach (var t in d.knownRecipes) known.Add((PotionType)t);
    }

    public int Count(Ingredient i) => ingredients[(int)i];

    public int GoldenCount(Ingredient i) => golden[(int)i];

    public void AddIngredient(Ingredient i, int n) => ingredients[(int)i] += n;

    /// <summary>
    /// Returns false when the chosen pool is empty, so counts never go below zero.
    /// </summary>
    public bool TakeIngredient(Ingredient i, bool useGolden = false)
    {
        if (useGolden)
        {
            if (golden[(int)i] <= 0) return false;
            golden[(int)i]--;
            return true;
        }
        if (ingredients[(int)i] <= 0) return false;
        ingredients[(int)i]--;
        return true;
    }

    /// <summary>Adds potions, filling a matching stack first then empty slots. Returns count that didn't fit.</summary>
    public int AddPotion(PotionType t, int n, bool isGolden = false)
    {
        if (t == PotionType.None) return n;
        // Pass 0 tops up stacks of the same type and grade, and pass 1 fills empty slots, so
        // normal and golden never share a stack. With Fire at 6 and 5 more Fire, that stack
        // reaches 8 and an empty slot gets 3.
        for (int pass = 0; pass < 2 && n > 0; pass++)
            foreach (var s in slots)
            {
                if (n <= 0) break;
                bool match = pass == 0 ? !s.Empty && s.type == t && s.golden == isGolden : s.Empty;
                if (!match) continue;
                if (s.Empty) { s.type = t; s.count = 0; s.golden = isGolden; }
                int add = Mathf.Min(n, PotionLibrary.MaxStack - s.count);
                s.count += add; n -= add;
            }
        return n;
    }

    public PotionStack Selected => slots[selected];
    public PotionType TakeSelected() { return TakeSelected(out _); }

    /// <summary>Takes one from the selected slot; <paramref name="wasGolden"/> reports its grade.</summary>
    public PotionType TakeSelected(out bool wasGolden)
    {
        var s = Selected;
        wasGolden = s.golden;
        if (s.Empty) return PotionType.None;
        var t = s.type;
        s.count--;
        // Reset the emptied slot so it counts as free and drops its grade.
        if (s.count <= 0) { s.count = 0; s.type = PotionType.None; s.golden = false; }
        return t;
    }

    public bool HasRoomFor(PotionType t)
    {
        foreach (var s in slots) if (s.Empty || (s.type == t && !s.golden && s.count < PotionLibrary.MaxStack)) return true;
        return false;
    }
}
