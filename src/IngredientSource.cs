using UnityEngine;

// A harvestable node. Netcode-free because each client just sees its own inventory update.
// (Multiplayer gatekeeping is: only the local client reacts on its own E press.)
//
// goldenChance — small shiny find. When it procs, the pick is marked golden in the
// inventory, and brewing with it gives a stronger, shiny golden potion.
// rareChance — a bigger stack plus some arcane dust.
public class IngredientSource : MonoBehaviour, IInteractable
{
    public Ingredient ingredient;
    public int amount = 2;
    public float regrowSeconds = 25;
    public float height = 0.8f;
    /// <summary>
    /// A goldenChance above 0.1 marks a jewel node, which gets a shimmer and a regrow time four
    /// times as long.
    /// </summary>
    public float goldenChance = 0.015f;

    public float rareChance = 0.1f;
    GameObject model;
    float readyAt;
    Vector3 modelBase;

    /// <summary>
    /// readyAt starts at 0, so a node is ready as soon as it spawns.
    /// </summary>
    bool Ready => Time.time >= readyAt;

    void Start()
    {
        model = PotionWorld.I.MakeIngredient(ingredient, transform);
        modelBase = new Vector3(0, height, 0);
        model.transform.localPosition = modelBase;
        model.transform.localScale = Vector3.one * 1.3f;
        // jewel nodes shimmer
        if (goldenChance > 0.1f)
        {
            var shim = new GameObject("Shimmer").AddComponent<AmbientParticles>();
            shim.transform.SetParent(transform, false); shim.transform.localPosition = modelBase;
            shim.color = new Color(1f, 0.85f, 0.3f); shim.radius = 0.6f; shim.rate = 8; shim.size = 0.06f; shim.life = 2f;
        }
        var col = gameObject.AddComponent<SphereCollider>();
        col.isTrigger = true; col.center = modelBase; col.radius = 0.7f;
    }

    void Update()
    {
        bool ready = Ready;
        // The model is toggled only when readiness changes, so the regrow burst plays once.
        if (model.activeSelf != ready)
        {
            model.SetActive(ready);
            if (ready) PotionWorld.I.Burst(transform.position + modelBase, PotionLibrary.Ingredients[ingredient].color, 14, 1.5f, .1f, .6f, -0.3f);
        }
        if (!ready) return;
        // Adding the x position offsets each node's bob and spin so nodes don't move in lockstep.
        var t = Time.time + transform.position.x;
        model.transform.localPosition = modelBase + Vector3.up * Mathf.Sin(t * 2) * .08f;
        model.transform.localRotation = Quaternion.Euler(0, t * 50, 0);
    }

    public string Prompt(PlayerInventory inv)
    {
        if (!Ready) return null;
        return "[E] Pick up " + PotionLibrary.Ingredients[ingredient].name;
    }

    public void Interact(PlayerInventory inv)
    {
        // Readiness is checked again, because Interact does not depend on Prompt having been
        // shown.
        if (!Ready) return;
        var info = PotionLibrary.Ingredients[ingredient];
        // With regrowSeconds 25, a normal node is back after 25 s and a jewel node after 100 s.
        readyAt = Time.time + regrowSeconds * (goldenChance > 0.1f ? 4 : 1);   // jewel nodes last
        SoundFX.Play2D(SoundFX.Pickup, .5f);
        PotionWorld.I.Burst(transform.position + modelBase, info.color, 20, 3f, .12f, .6f, 1);
        // One roll decides the outcome: below goldenChance is golden, below golden + rare is rare,
        // and anything else is normal. The defaults give 1.5%, 10% and 88.5%.
        float r = Random.value;
        if (r < goldenChance)
        {
            // A golden find marks one golden count but adds the normal stack, not the rare bonus.
            inv.golden[(int)ingredient]++;
            inv.AddIngredient(ingredient, amount);
            Profile.Count("golden_find", 1);
            PlayerHUD.Banner("GOLDEN " + info.name + "!", "Brew with it for a golden potion (stronger, shiny)", new Color(1f, .85f, .3f));
            PotionWorld.I.Burst(transform.position + modelBase, new Color(1f, .85f, .3f), 60, 5f, .15f, 1f, -0.3f);
            SoundFX.Play2D(SoundFX.Win, .5f);
        }
        else if (r < goldenChance + rareChance)
        {
            // rare: bigger stack + an arcane dust kicker
            inv.AddIngredient(ingredient, amount + 2);
            Profile.Data.dust += 3;
            Profile.Count("rare_find", 1);
            PlayerHUD.Toast("RARE find! +" + (amount + 2) + " " + info.name + "  +3 arcane dust", new Color(.7f, .85f, 1f));
            PotionWorld.I.Burst(transform.position + modelBase, new Color(.7f, .85f, 1f), 35, 4f, .12f, .8f, -0.3f);
        }
        else
        {
            inv.AddIngredient(ingredient, amount);
            PlayerHUD.Toast("+" + amount + " " + info.name, info.color);
        }
        // Counted for every outcome, including golden and rare finds.
        Profile.Count("gather", 1);
    }
}
