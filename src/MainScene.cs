using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Netcode.Transports.UTP;

/// <summary>
/// The start: builds in code what the missing scene and prefabs held, before
/// the scene loads. Each object is made inactive, given its components and fields, then activated,
/// as Unity does with a prefab. Floors are blank placeholder boxes where the code places wizards.
/// </summary>
public static class MainScene
{
    // The menu terrace, where the party lobby also stands (TrailerDirector's S).
    static readonly Vector3 Stage = new Vector3(0, 0, -2400);
    static readonly Vector3 Knock = new Vector3(0, 0, 1600);
    static readonly Vector3 Soccer = new Vector3(0, 0, 1200);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Build()
    {
        var player = PlayerPrefab();
        BuildLobby(player);
        BuildMenu();
        BuildParty();
        BuildWorld();
    }

    // ---------- helpers ----------

    // A new root object, inactive until its components and fields are set.
    static GameObject Root(string name, Vector3 pos, float yaw = 0f)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
        return go;
    }

    // A child at a world pose (it wakes with its parent).
    static Transform Child(Transform parent, string name, Vector3 pos, float yaw = 0f)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
        return t;
    }

    // A blank grey box, 1 thick unless told, with its top at top.y (a unit cube part, scaled, its collider solid).
    static void Floor(string name, Vector3 top, float sizeX, float sizeZ, float thick = 1f)
    {
        LowPoly.Part(name, LowPoly.Cube, PotionWorld.I.Mat(new Color(0.5f, 0.5f, 0.5f)), null,
            top + Vector3.down * thick / 2f, new Vector3(sizeX, thick, sizeZ)).GetComponent<Collider>().isTrigger = false;
    }

    // An upright capsule with its pivot at the feet.
    static void Capsule(GameObject go, float height, float radius)
    {
        var c = go.AddComponent<CapsuleCollider>();
        c.height = height;
        c.radius = radius;
        c.center = new Vector3(0, height / 2f, 0);
    }

    // An in-scene NetworkObject moved by the server: NetworkTransform and Rigidbody.
    static GameObject ServerBody(string name, Vector3 pos, float yaw = 0f)
    {
        var go = Root(name, pos, yaw);
        go.AddComponent<NetworkObject>();
        go.AddComponent<NetworkTransform>();
        go.AddComponent<Rigidbody>().freezeRotation = true;
        return go;
    }

    // ---------- the player prefab ----------

    static GameObject PlayerPrefab()
    {
        // Never activated: the NetworkManager spawns active copies of it.
        var go = Root("Player", Vector3.zero);
        var body = Child(go.transform, "body", Vector3.zero);
        var cam = Child(go.transform, "cameraRoot", new Vector3(0, 1.62f, 0));
        cam.gameObject.AddComponent<Camera>();
        cam.gameObject.AddComponent<AudioListener>();
        cam.gameObject.tag = "MainCamera";

        // Component order is spawn order: Combatant before PlayerNet.
        go.AddComponent<NetworkObject>();
        go.AddComponent<NetworkTransform>().AuthorityMode = NetworkTransform.AuthorityModes.Owner;
        go.AddComponent<CharacterController>();
        go.AddComponent<Combatant>().isPlayer = true;
        var net = go.AddComponent<PlayerNet>();
        net.body = body;
        net.cameraRoot = cam;
        go.AddComponent<FirstPersonController>().cameraRoot = cam;
        go.AddComponent<PlayerInventory>();
        go.AddComponent<PotionHands>();
        go.AddComponent<PlayerInteractor>();
        go.AddComponent<PlayerHUD>();
        go.AddComponent<VoiceChat>();
        return go;
    }

    // ---------- the Lobby object ----------

    static void BuildLobby(GameObject player)
    {
        var go = Root("Lobby", Vector3.zero);
        var nm = go.AddComponent<NetworkManager>();
        var transport = go.AddComponent<UnityTransport>();
        nm.NetworkConfig.NetworkTransport = transport;
        nm.NetworkConfig.PlayerPrefab = player;
        go.AddComponent<Lobby>();
        go.SetActive(true);
    }

    // ---------- main menu: camera, 3D menu and the terrace ----------

    static void BuildMenu()
    {
        // The scene's main camera: menu actors, name tags and speech read Camera.main.
        var cam = Root("MenuCamera", Stage + new Vector3(0, 2.7f, -10.5f));
        cam.transform.rotation = Quaternion.Euler(5f, 0, 0);
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        cam.AddComponent<MenuCamera>();
        cam.SetActive(true);

        // Title above the stage, buttons stacked down on the right, both facing the camera.
        var go = Root("Menu3D", Stage);
        var menu = go.AddComponent<Menu3D>();
        menu.buttonAnchor = Child(go.transform, "ButtonAnchor", Stage + new Vector3(4.4f, 5.2f, -3f), 25f);
        menu.titleAnchor = Child(go.transform, "TitleAnchor", Stage + new Vector3(-1.3f, 4.9f, 1.6f));
        // Menu3D puts its stage at npcSpots[0] + (3.3, -0.4, -0.5), i.e. at Stage.
        menu.npcSpots = new[] { Child(go.transform, "NpcSpot", Stage + new Vector3(-3.3f, 0.4f, 0.5f)) };
        menu.signAnchor = Child(go.transform, "SignAnchor", Stage + new Vector3(-1.3f, 3.3f, 1.6f));
        go.SetActive(true);

        // The actors stand at Stage.y + 0.4.
        Floor("Stage", Stage + new Vector3(0, 0.4f, 2f), 24f, 16f);
    }

    // ---------- party, duels, bots, ball ----------

    static void BuildParty()
    {
        var go = Root("PartyManager", Vector3.zero);
        go.AddComponent<NetworkObject>();
        var pm = go.AddComponent<PartyManager>();
        var dm = go.AddComponent<DuelManager>();

        // Eight lobby spots on the menu stage, seen through the MenuCamera, facing it: spot 0 in
        // the middle, the next ones alternating right and left.
        pm.stageSpots = new Transform[PartyManager.MaxFighters];
        for (int i = 0; i < pm.stageSpots.Length; i++)
        {
            int k = (i + 1) / 2;
            float x = -1.5f + (i % 2 == 1 ? 0.9f : -0.9f) * k;
            pm.stageSpots[i] = Child(go.transform, "StageSpot" + i, Stage + new Vector3(x, 0.45f, 0.6f + (k % 2) * 0.5f), 180f);
        }
        pm.knockCenter = Child(go.transform, "KnockCenter", Knock);
        pm.spectatorSpot = Child(go.transform, "SpectatorSpot", Knock + new Vector3(0, 0.5f, -20f));
        pm.soccerCenter = Child(go.transform, "SoccerCenter", Soccer);
        pm.wildSpawn = Child(go.transform, "WildSpawn", new Vector3(1200f, 0.5f, -3f));

        // Four duel arenas in a row at x = -1200, 260 apart in z.
        string[] names = { "Lava Pit", "Sky Islands", "Frost Ring", "Mushroom Grove" };
        dm.arenas = new DuelArena[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            var c = new Vector3(-1200f, 0, -390f + 260f * i);
            var a = Child(go.transform, names[i], c).gameObject.AddComponent<DuelArena>();
            a.arenaName = names[i];
            a.spawnA = Child(a.transform, "SpawnA", c + new Vector3(-6f, 0.5f, 0), 90f);
            a.spawnB = Child(a.transform, "SpawnB", c + new Vector3(6f, 0.5f, 0), -90f);
            dm.arenas[i] = a;
            Floor(names[i] + " Floor", c, 30f, 30f);
        }
        go.SetActive(true);

        Floor("KnockPlatform", Knock, 18f, 18f);
        Floor("SpectatorPad", Knock + new Vector3(0, 0, -20f), 8f, 8f);
        Floor("SoccerPitch", Soccer, 60f, 20f);
        // Boards round the pitch, the end ones behind the goal lines at x +-25.
        for (int s = -1; s <= 1; s += 2)
        {
            Floor("PitchSide", Soccer + new Vector3(0, 6f, 10.5f * s), 60f, 1f, 6f);
            Floor("PitchEnd", Soccer + new Vector3(28.5f * s, 6f, 0), 1f, 22f, 6f);
        }

        // The bot pool: parked far away, kinematic, until the server activates one.
        for (int i = 0; i < 7; i++)
        {
            var b = Root("Bot" + i, new Vector3(2f * i, 5f, -3000f));
            b.AddComponent<NetworkObject>();
            b.AddComponent<NetworkTransform>();
            b.AddComponent<Rigidbody>().isKinematic = true;
            Capsule(b, 1.8f, 0.4f);
            b.AddComponent<Combatant>();
            b.AddComponent<BotWizard>();
            b.SetActive(true);
        }

        var ball = Root("SoccerBall", Soccer + Vector3.up * 1.1f);
        ball.AddComponent<NetworkObject>();
        ball.AddComponent<Rigidbody>();
        ball.AddComponent<SphereCollider>().radius = 1.1f;
        ball.AddComponent<NetworkTransform>();
        ball.AddComponent<SoccerBall>();
        ball.SetActive(true);
    }

    // ---------- the hub's pieces ----------

    static void BuildWorld()
    {
        Floor("Hub", Vector3.zero, 100f, 100f);
        // PotionWorld's spawn points, a slot per client (OwnerClientId % 4), so a joiner never lands inside the host.
        PotionWorld.I.spawnPoints = new Transform[4];
        for (int i = 0; i < 4; i++)
            PotionWorld.I.spawnPoints[i] = Child(PotionWorld.I.transform, "Spawn" + i, new Vector3(i % 2 * -3f, 1f, i / 2 * -3f));

        // The alchemy corner, west of the spawn ring.
        var cauldron = Root("Cauldron", new Vector3(-20f, 0, -6f));
        var pot = cauldron.AddComponent<BoxCollider>();
        pot.size = new Vector3(1.8f, 0.95f, 1.8f);
        pot.center = new Vector3(0, 0.475f, 0);
        cauldron.AddComponent<Cauldron>();
        cauldron.SetActive(true);

        var shelf = Root("TrophyShelf", new Vector3(-22f, 1.4f, -10f), -90f);
        shelf.AddComponent<TrophyShelf>();
        shelf.SetActive(true);

        var all = (Ingredient[])System.Enum.GetValues(typeof(Ingredient));
        for (int i = 0; i < all.Length; i++)
        {
            var src = Root(all[i].ToString(), new Vector3(-25f + 2.5f * i, 0, -16f));
            src.AddComponent<IngredientSource>().ingredient = all[i];
            src.SetActive(true);
        }

        var pedestal = Root("PotionPedestal", new Vector3(4f, 0, 3f));
        pedestal.AddComponent<NetworkObject>();
        pedestal.AddComponent<PotionPedestal>();
        pedestal.SetActive(true);

        var dummy = ServerBody("Training Dummy", new Vector3(0, 0, 16f), 180f);
        Capsule(dummy, 1.8f, 0.4f);
        dummy.AddComponent<Combatant>().displayName = "Training Dummy";
        dummy.AddComponent<TrainingDummy>();
        dummy.SetActive(true);

        var barrel = Root("ExplodingBarrel", new Vector3(14f, 0, -4f));
        barrel.AddComponent<NetworkObject>();
        var keg = barrel.AddComponent<BoxCollider>();
        keg.size = new Vector3(0.9f, 1.1f, 0.9f);
        keg.center = new Vector3(0, 0.55f, 0);
        barrel.AddComponent<ExplodingBarrel>();
        barrel.SetActive(true);

        // The portal zips you to the alchemy corner; the banner shows the destination's name.
        var hut = new GameObject("Alchemy Hut").transform;
        hut.SetPositionAndRotation(new Vector3(-17f, 0.4f, -6f), Quaternion.Euler(0, -90f, 0));
        var portal = Root("Portal", new Vector3(-18f, 0, 12f), 111f);
        portal.AddComponent<Portal>().destination = hut;
        portal.SetActive(true);

        // A flat pad: its top is the floor.
        var pad = Root("JumpPad", new Vector3(14f, 0, 4f));
        pad.AddComponent<JumpPad>().top = 0f;
        pad.SetActive(true);

        var lava = Root("LavaPool", new Vector3(16f, 0, -16f));
        Child(lava.transform, "Glow", lava.transform.position);
        lava.AddComponent<LavaPool>();
        lava.SetActive(true);

        var shroom = Root("TrampolineMushroom", new Vector3(-8f, 0, 16f));
        var bounce = shroom.AddComponent<SphereCollider>();
        bounce.isTrigger = true;
        bounce.radius = 1f;
        bounce.center = new Vector3(0, 1f, 0);
        shroom.AddComponent<TrampolineMushroom>().cap = Child(shroom.transform, "Cap", shroom.transform.position + Vector3.up * 1.2f);
        shroom.SetActive(true);

        // Monsters out in the corners, beyond their aggro range of the spawn ring.
        AddMonster(MonsterKind.Slime, "Slime", new Vector3(-26f, 0, 26f), 0.9f, 0.45f,
            new[] { Ingredient.GlowShroom, Ingredient.BubbleFruit }).gameObject.SetActive(true);
        AddMonster(MonsterKind.Troll, "Troll", new Vector3(26f, 0, -26f), 2.6f, 0.75f,
            new[] { Ingredient.TrollToenail }).gameObject.SetActive(true);
        var king = AddMonster(MonsterKind.MushroomKing, "Mushroom King", new Vector3(26f, 0, 26f), 6f, 1.5f,
            new[] { Ingredient.GlowShroom, Ingredient.StarDust, Ingredient.VoidPearl });
        // "he returns in 4 minutes" (Monster.cs); a boss's health is inferred.
        king.respawnSeconds = 240f;
        king.maxHealth = 600f;
        king.gameObject.SetActive(true);
    }

    // A world enemy, returned inactive.
    static Combatant AddMonster(MonsterKind kind, string name, Vector3 pos, float height, float radius, Ingredient[] loot)
    {
        var go = ServerBody(name, pos);
        Capsule(go, height, radius);
        var c = go.AddComponent<Combatant>();
        c.displayName = name;
        var m = go.AddComponent<Monster>();
        m.kind = kind;
        m.loot = loot;
        return c;
    }
}
