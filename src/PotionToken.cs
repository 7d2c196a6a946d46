using UnityEngine;

public class IngredientInfo
{
    public string name;
    public Color color;
}

/// <summary>
/// drinkText follows "Drank &lt;name&gt;: " in the drink toast.
/// </summary>
public class PotionInfo
{
    public PotionType type;
    public string name;
    public string drinkText;       // what it does when drunk
    public string splashText;      // what it does at the thrown spot
    public Color color;
    public Ingredient a, b, c;     // the Cauldron lesson
    public bool secret;
}
