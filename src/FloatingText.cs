using System.Collections.Generic;
using UnityEngine;

/// A thin alias over the pooled floater.
public static class FloatingText {
    public class Item { public Vector3 pos; public string text; public Color color; public float born; }
    public static readonly List<Item> Items = new List<Item>();   // kept for any legacy callers; spawn is what matters
    /// <summary>
    /// Forwards unchanged to FloatNumber.Spawn; this class stores nothing for the spawn.
    /// </summary>
    public static void Spawn(Vector3 pos, string text, Color color) { FloatNumber.Spawn(pos, text, color); }
}
