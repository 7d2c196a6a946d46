using UnityEngine;

/// <summary>
/// Everything the free Steam demo does differently from the full game, in one place so the real game is untouched.
/// </summary>
public static class Demo
{
    /// <summary>
    /// A const, so every check against it is fixed at compile time.
    /// </summary>
    public const bool On = true;
    public const string StoreUrl = "https://store.steampowered.com/search/?term=Wobble+Wizards";
    static readonly Color Gold = new Color(1f, 0.82f, 0.3f);

    /// <summary>Which party-lobby modes a demo player may start.</summary>
    public static bool Allowed(PartyState mode)
    {
        // Any mode not listed here, such as King, KnockOff, Shrinking or Wild, is refused in the
        // demo.
        return mode == PartyState.Brawl || mode == PartyState.HotPotion || mode == PartyState.Soccer ||
               mode == PartyState.Lobby || mode == PartyState.Free;
    }

    public static void Wishlist()
    {
        Application.OpenURL(StoreUrl);
        PlayerHUD.Toast("Opening Steam ... thanks for wishlisting!", Gold);
    }

    /// <summary>
    /// The display name is put straight into the toast.
    /// </summary>
    public static void Locked(string mode)
    {
        PlayerHUD.Toast(mode + " is in the full game - wishlist Wobble Wizards on Steam!", Gold);
    }
}
