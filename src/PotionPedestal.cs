/*
 * Runs a networked pickup point whose stocked potion type lives in a server-written
 * NetworkVariable. The server rolls a type on spawn and again respawnSeconds after a take. Every
 * peer rebuilds its bottle and glow when the replicated value differs from shownType. Interact
 * prechecks on the client, then TakeRpc re-validates on the server before granting potions,
 * broadcasting the effect and emptying the pedestal.
 */
using Unity.Netcode;
using UnityEngine;

/// <summary>A glowing pedestal on the arena floor: fresh potions arrive regularly. Walk up and press E.</summary>
public class PotionPedestal : NetworkBehaviour, IInteractable
{
    /// <summary>
    /// Holds a PotionType as an int; None means the pedestal is empty.
    /// </summary>
    readonly NetworkVariable<int> potion = new NetworkVariable<int>((int)PotionType.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public int amount = 2;                 // potions given per take
    public float respawnSeconds = 8f;
    GameObject model;
    Light glow;
    /// <summary>
    /// -1 matches no type, so the first Update always builds the visuals.
    /// </summary>
    int shownType = -1;
    float nextSpawn;

    /// <summary>
    /// Reports empty before network spawn, so no prompt or model appears.
    /// </summary>
    PotionType Current => IsSpawned ? (PotionType)potion.Value : PotionType.None;

    void Start()
    {
        glow = new GameObject("Glow").AddComponent<Light>();
        glow.transform.SetParent(transform, false);
        glow.transform.localPosition = new Vector3(0, 1.4f, 0);
        glow.type = LightType.Point;
        glow.range = 4f;
        glow.intensity = 1.6f;
        var col = gameObject.AddComponent<SphereCollider>();
        // As a trigger, the sphere does not physically block movement.
        col.isTrigger = true;
        col.center = new Vector3(0, 1.3f, 0);
        col.radius = 0.6f;
    }

    public override void OnNetworkSpawn()
    {
        if (IsServer) Roll();
    }

    void Roll()
    {
        var all = PotionLibrary.Potions;
        // There is a 20% flat chance of Healing; otherwise the roll is uniform over the library
        // list.
        potion.Value = (int)(Random.value < 0.2f ? PotionType.Healing : all[Random.Range(0, all.Count)].type);
    }

    void Update()
    {
        // Only an empty pedestal re-rolls, and only after the delay set by the last take.
        if (IsServer && potion.Value == (int)PotionType.None && Time.time >= nextSpawn)
            Roll();
        var type = Current;
        if ((int)type != shownType)
        {
            shownType = (int)type;
            if (model != null) Destroy(model);
            if (type != PotionType.None)
            {
                model = PotionWorld.I.MakeBottle(type, transform);
                model.transform.localScale = Vector3.one * 0.55f;
                PotionWorld.I.Burst(transform.position + Vector3.up * 1.3f, PotionLibrary.Get(type).color, 20, 2f, 0.1f, 0.7f, -0.3f, true);
            }
        }
        if (glow != null)
        {
            glow.enabled = type != PotionType.None;
            if (type != PotionType.None) glow.color = PotionLibrary.Get(type).color;
        }
        if (model != null)
        {
            model.transform.localPosition = new Vector3(0, 1.05f + Mathf.Sin(Time.time * 2f + transform.position.x) * 0.1f, 0);
            model.transform.localRotation = Quaternion.Euler(0, Time.time * 70f, 12f);
        }
    }

    public string Prompt(PlayerInventory inv)
    {
        var type = Current;
        if (type == PotionType.None) return null;
        if (!inv.HasRoomFor(type)) return "Hotbar full";
        return "[E] Take " + amount + "x " + PotionLibrary.Get(type).name;
    }

    public void Interact(PlayerInventory inv)
    {
        // This client-side check only avoids pointless requests; the server checks the stock
        // again.
        if (Current == PotionType.None || !inv.HasRoomFor(Current)) return;
        TakeRpc();
    }

    [Rpc(SendTo.Server)]
    void TakeRpc(RpcParams rpcParams = default)
    {
        if (potion.Value == (int)PotionType.None) return;
        ulong sender = rpcParams.Receive.SenderClientId;
        if (!NetworkManager.ConnectedClients.TryGetValue(sender, out var client) || client.PlayerObject == null) return;
        var pn = client.PlayerObject.GetComponent<PlayerNet>();
        var who = client.PlayerObject.GetComponent<Combatant>();
        if (pn == null || who == null || who.Dead) return;
        // The server's copy of the player's position is compared, so a take from farther than 5
        // units is ignored.
        if (Vector3.Distance(who.transform.position, transform.position) > 5f) return;   // anti-cheat: must stand here
        pn.GivePotionRpc(potion.Value, amount);
        TakenFxRpc(potion.Value);
        // Clearing within the same call means a second request sees None at the stock check and
        // returns.
        potion.Value = (int)PotionType.None;
        nextSpawn = Time.time + respawnSeconds;
    }

    [Rpc(SendTo.Everyone)]
    void TakenFxRpc(int type)
    {
        PotionWorld.I.Burst(transform.position + Vector3.up * 1.2f, PotionLibrary.Get((PotionType)type).color, 30, 3f, 0.12f, 0.6f, 1f, true);
    }
}
