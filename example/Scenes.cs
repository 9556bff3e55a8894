// The scenes "Menu" and "Arena" and the prefabs, built in code as the engine would load them.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public static class Scenes
{
    static GameObject player, drone, npc, aoe, grenade, explosion, electricity, stun, anchor;
    static GameObject[] groundGuns;

    static GameObject Make(string name, Transform parent = null, float x = 0, float y = 0, string tag = null, string layer = null)
    {
        var g = new GameObject(name);
        g.transform.parent = parent;
        g.transform.localPosition = new Vector3(x, y, 0);
        if (tag != null) g.tag = tag;
        if (layer != null) g.layer = LayerMask.NameToLayer(layer);
        return g;
    }

    static CircleCollider2D Circle(GameObject g, float radius, bool trigger = false)
    {
        var c = g.AddComponent<CircleCollider2D>();
        c.radius = radius;
        c.isTrigger = trigger;
        return c;
    }

    static NetworkIdentity Identity(GameObject g, bool localPlayerAuthority = false)
    {
        var n = g.AddComponent<NetworkIdentity>();
        n.localPlayerAuthority = localPlayerAuthority;
        return n;
    }

    static Text Label(string name, Transform parent = null, string text = "")
    {
        var t = Make(name, parent).AddComponent<Text>();
        t.text = text;
        return t;
    }

    static Button UIButton(string name, Transform parent, Action onClick)
    {
        var b = Make(name, parent).AddComponent<Button>();
        b.onClick = onClick;
        return b;
    }

    static GameObject Inactive(GameObject g)
    {
        g.SetActive(false);
        return g;
    }

    static GameObject HealthBar(Transform parent, float y)
    {
        GameObject bar = Make("HealthBar", parent, 0, y);
        Make("Green", bar.transform).AddComponent<SpriteRenderer>();
        Make("Red", bar.transform).AddComponent<SpriteRenderer>();
        return bar;
    }

    static Transform[] SpawnPoints(GameObject spawner, params (int x, int y)[] at) =>
        at.Select(p => Make("SpawnPoint", spawner.transform, p.x, p.y).transform).ToArray();

    static Sprite[] Sprites(int n) => Enumerable.Range(0, n).Select(i => new Sprite()).ToArray();

    public static void Register()
    {
        Physics2D.IgnoreLayerCollision(LayerMask.NameToLayer("Projectile"), LayerMask.NameToLayer("Drone"));
        Physics2D.IgnoreLayerCollision(LayerMask.NameToLayer("Projectile"), LayerMask.NameToLayer("NPC"));
        BuildPrefabs();
        Engine.RegisterScene("Menu", BuildMenu);
        Engine.RegisterScene("Arena", BuildArena);
    }

    static void BuildPrefabs()
    {
        anchor = Engine.MakeAsset(Make("Anchor"));
        stun = Make("Stun");
        stun.AddComponent<StunController>().StunDuration = 3;
        Engine.MakeAsset(stun);
        explosion = Make("Explosion");
        explosion.AddComponent<Animator>();
        explosion.AddComponent<SpriteRenderer>();
        explosion.AddComponent<ExplosionAutoDeleter>().lifetime = 1;
        Engine.MakeAsset(explosion);
        electricity = Make("Electricity");
        electricity.AddComponent<SpriteRenderer>();
        electricity.AddComponent<ExplosionAutoDeleter>().lifetime = 0.5f;
        Engine.MakeAsset(electricity);

        aoe = Make("AOE");
        Identity(aoe);
        Circle(aoe, 4, true);
        aoe.AddComponent<SpriteRenderer>();
        Engine.MakeAsset(aoe);

        grenade = Make("Grenade", layer: "Projectile");
        Identity(grenade);
        grenade.AddComponent<Rigidbody2D>();
        Circle(grenade, 0.3f);
        grenade.AddComponent<SpriteRenderer>();
        grenade.AddComponent<Movement>().MaxVelocity = 12;
        grenade.AddComponent<LauncherMissile>().ExplosionPrefab = explosion;
        Engine.MakeAsset(grenade);

        float[] intervals = { 0.5f, 0.4f, 0.3f, 0.6f }, sprays = { 0, 0, 20, 30 };
        int[] counts = { 1, 1, 2, 3 };
        groundGuns = new GameObject[4];
        for (int n = 1; n <= 4; n++)
        {
            GameObject actual = Make("AGun" + n, null, 0, 0.6f);
            actual.AddComponent<SpriteRenderer>();
            var gun = actual.AddComponent<ActualGun>();
            gun.level = n;
            gun.shootInterval = intervals[n - 1];
            gun.bullletsCount = counts[n - 1];
            gun.sprayAngle = sprays[n - 1];
            Engine.RegisterResource("Gun/AGun" + n, Engine.MakeAsset(actual));

            GameObject ground = Make("GGun" + n, tag: "GroundGun", layer: "GroundGun");
            Identity(ground);
            Circle(ground, 1, true);
            ground.AddComponent<SpriteRenderer>();
            var groundGun = ground.AddComponent<GroundGun>();
            groundGun.transformationSpeed = 2;
            groundGun.scaleUpperTreshold = 1.2f;
            groundGun.scaleLowerTreshold = 0.8f;
            groundGun.actualGun = actual;
            Engine.RegisterResource("Gun/GGun" + n, groundGuns[n - 1] = Engine.MakeAsset(ground));

            GameObject bullet = Make("Bullet" + n);
            Identity(bullet);
            bullet.AddComponent<Rigidbody2D>();
            Circle(bullet, 0.2f, true);
            bullet.AddComponent<SpriteRenderer>();
            var b = bullet.AddComponent<Bullet>();
            b.maxDistance = 20;
            b.speed = 25;
            Engine.RegisterResource("Gun/Bullet" + n, Engine.MakeAsset(bullet));
        }

        npc = Make("NPC", tag: "NPCCollider", layer: "NPC");
        npc.AddComponent<Rigidbody2D>();
        npc.AddComponent<CapsuleCollider2D>().size = new Vector2(0.8f, 1.2f);
        Identity(npc, true);
        npc.AddComponent<Movement>();
        var ai = npc.AddComponent<NPCAI>();
        ai.minWhiskerLength = 2;
        ai.neighborMinDistance = 1.5f;
        var controller = npc.AddComponent<NPCController>();
        controller.whiskerLength = 2;
        controller.StunController = stun;
        var npcHealth = npc.AddComponent<Health>();
        npcHealth.maxHealth = 3;
        GameObject sprite = Make("Sprite", npc.transform);
        sprite.AddComponent<SpriteRenderer>();
        sprite.AddComponent<Animator>();
        Circle(Make("InfluenceCollider", npc.transform, tag: "NPC", layer: "InfluenceLayer"), 0.5f, true);
        Make("Nose", npc.transform, 0, 0.5f).AddComponent<SpriteRenderer>();
        npcHealth.healthbar = HealthBar(npc.transform, 1.2f);
        GameObject group = Make("Group", npc.transform);
        group.AddComponent<GroupInfluence>().maxGroupSize = 4;
        Circle(group, 3, true);
        GameObject defenseOn = Make("DefenseOn", npc.transform);
        defenseOn.AddComponent<ActivateDefense>();
        Circle(defenseOn, 10, true);
        GameObject defenseOff = Make("DefenseOff", npc.transform);
        defenseOff.AddComponent<DeactivateDefense>();
        Circle(defenseOff, 13, true);
        GameObject pickup = Make("GunPickup", npc.transform);
        pickup.AddComponent<GunPickup>();
        Circle(pickup, 5, true);
        Engine.MakeAsset(npc);

        drone = Make("Drone", tag: "Drone", layer: "Drone");
        drone.AddComponent<Rigidbody2D>();
        Circle(drone, 1);
        Identity(drone, true);
        var dc = drone.AddComponent<DroneController>();
        dc.speed = 10;
        dc.skins = Sprites(4);
        dc.anchorPrefab = anchor;
        var health = drone.AddComponent<Health>();
        health.maxHealth = 10;
        var launcher = drone.AddComponent<ProjectileLauncher>();
        launcher.Cooldown = 3;
        launcher.AOE = aoe;
        launcher.Projectile = grenade;
        var storm = drone.AddComponent<StormDamageable>();
        storm.damageTickTime = 2;
        storm.damagePerTick = 1;
        drone.AddComponent<NetworkTransformChild>();
        GameObject zone = Make("ZoneOfInfluence", drone.transform);
        zone.AddComponent<ZoneOfInfluence>();
        Circle(zone, 8, true);
        zone.AddComponent<SpriteRenderer>();
        dc.anchorCenter = Make("AnchorCenter", drone.transform);
        Make("DroneSprite", dc.anchorCenter.transform).AddComponent<SpriteRenderer>();
        GameObject boom = Make("Explosion", drone.transform);
        boom.AddComponent<Animator>();
        boom.AddComponent<AudioSource>();
        Inactive(Make("Grenade", drone.transform)).AddComponent<SpriteRenderer>();
        health.healthbar = HealthBar(drone.transform, 1.5f);
        Engine.MakeAsset(drone);

        player = Make("Player", tag: "Player");
        Identity(player, true);
        player.AddComponent<PlayerNetwork>().m_DronePrefab = drone;
        Engine.MakeAsset(player);
    }

    static void BuildMenu()
    {
        if (NetworkManager.singleton == null)
        {
            GameObject manager = Make("NetworkManager");
            var network = manager.AddComponent<CustomNetworkManager>();
            network.m_NetworkText = Label("NetworkText", manager.transform);
            network.playerPrefab = player;
            network.offlineScene = "Menu";
            network.onlineScene = "Arena";
            manager.AddComponent<CustomNetworkDiscovery>();
        }

        GameObject menu = Make("Menu");
        var ui = menu.AddComponent<NetworkUI>();
        Transform m = menu.transform;
        ui.m_HostButton = UIButton("HostButton", m, ui.HostGame);
        ui.m_JoinButton = UIButton("JoinButton", m, ui.ReceiveGameBroadcast);
        ui.m_QuitButton = UIButton("QuitButton", m, ui.QuitGame);
        ui.m_BackButton = UIButton("BackButton", m, ui.BackToMainMenu);
        Inactive(ui.m_BackButton.gameObject);
        ui.m_ControlsButton = UIButton("ControlsButton", m, ui.OpenControlsPanel);
        ui.m_IpAddressText = Label("IpAddress", m);
        ui.m_ControlPanel = Inactive(Make("ControlPanel", m));
        UIButton("CloseButton", ui.m_ControlPanel.transform, ui.CloseControlsPanel);
        Label("ControlsText", ui.m_ControlPanel.transform, Controls);
        ui.m_ServerPanel = Inactive(Make("ServerPanel", m));
        UIButton("ConnectButton", ui.m_ServerPanel.transform, ui.JoinGame);
    }

    const string Controls = "WASD: move | Mouse: aim | Left button: shoot | Right button: hold formation | Wheel: distance | 1/2: circle/half circle | Space: grenade | M: music | Esc: pause";

    static void BuildArena()
    {
        GameObject mainCamera = Make("Main Camera", tag: "MainCamera");
        mainCamera.transform.localPosition = new Vector3(0, 0, -10);
        mainCamera.AddComponent<Camera>().orthographicSize = 20;
        mainCamera.AddComponent<CameraController>();
        Make("MinimapCamera", tag: "MinimapCamera").AddComponent<Camera>().orthographicSize = 60;
        Label("NetworkPlayersText");
        Label("PlayersRemaining");
        Label("ZoneClosing");

        GameObject managerObject = Make("GameManager");
        Identity(managerObject);
        var gm = managerObject.AddComponent<GameManager>();
        gm.m_GameText = Make("GameText");
        foreach (string name in new[] { "StartText", "PlayersNeededText", "RoleKeysText", "RoleText" }) Label(name, gm.m_GameText.transform);
        gm.m_ControlsPanel = Inactive(Make("ControlsPanel"));
        Label("ControlsText", gm.m_ControlsPanel.transform, Controls);
        gm.m_GameEndingScreen = Inactive(Make("EndingScreen"));
        Label("EndingText", gm.m_GameEndingScreen.transform);
        Label("Position", gm.m_GameEndingScreen.transform);

        GameObject pauseObject = Make("PauseMenu");
        Identity(pauseObject);
        var pause = pauseObject.AddComponent<PauseMenu>();
        pause.m_PauseMenu = Inactive(Make("PausePanel"));
        UIButton("ResumeButton", pause.m_PauseMenu.transform, pause.Resume);
        UIButton("MenuButton", pause.m_PauseMenu.transform, pause.BackToMenu);
        UIButton("ExitButton", pause.m_PauseMenu.transform, pause.QuitGame);

        GameObject npcSpawnerObject = Make("NPCSpawner");
        Identity(npcSpawnerObject);
        var npcSpawner = npcSpawnerObject.AddComponent<NPCSpawner>();
        npcSpawner.mNumberOfEnemies = 12;
        npcSpawner.mNPCAllSpawnPoints = SpawnPoints(npcSpawnerObject, (-24, 0), (24, 0), (0, 24), (0, -24), (-12, -12), (12, 12));
        npcSpawner.spawnInterval = 0.3f;
        npcSpawner.waveDelay = 5;
        npcSpawner.intervalIncrease = 0.5f;
        npcSpawner.phaseTwoDelay = 8;
        npcSpawner.mNPCPrefab = npc;

        GameObject gunSpawnerObject = Make("GunSpawner");
        Identity(gunSpawnerObject);
        var gunSpawner = gunSpawnerObject.AddComponent<GunSpawner>();
        gunSpawner.mNumberOfGuns = 6;
        gunSpawner.mGunSpawnPoints = SpawnPoints(gunSpawnerObject, (-10, 4), (10, -4), (4, 10), (-4, -10), (-28, -12), (28, 12));
        gunSpawner.spawnInterval = 1;
        gunSpawner.waveDelay = 10;
        gunSpawner.intervalIncrease = 1;
        gunSpawner.phaseThreeDelay = 8;
        gunSpawner.mGunPrefabs = groundGuns;

        var map = Make("Arena").AddComponent<MapController>();
        map.mResizeTimer = 20;
        map.mResizeTreshold = 0.8f;
        map.mResizeRounds = 4;
        map.mStartSize = 120;
        map.rockSprites = Sprites(3);

        GameObject mask = Make("DangerMask", tag: "DangerMask");
        mask.transform.localScale = new Vector3(120, 120, 1);
        Circle(mask, 0.5f, true);
        mask.AddComponent<SpriteRenderer>();

        GameObject spawns = Make("PlayerSpawns");
        Make("Player1", spawns.transform, -20, 20);
        Make("Player2", spawns.transform, 20, 20);
        Make("Player3", spawns.transform, -20, -20);
        Make("Player4", spawns.transform, 20, -20);

        for (int x = -36; x <= 36; x += 12)
            for (int y = -36; y <= 36; y += 12)
            {
                GameObject node = Make("Node", null, x, y, "PathNode", "Nodes");
                Circle(node, 0.5f, true);
                node.AddComponent<Node>();
            }
        Make("PathFinding").AddComponent<PathFinding>().distanceTreshold = 13;

        foreach (var (x, y) in new[] { (-18, 0), (18, 0), (0, -18), (0, 18), (30, -30), (-30, 30) })
        {
            GameObject rock = Make("Rock", null, x, y, "Object", "Objects");
            Circle(rock, 2);
            rock.AddComponent<SpriteRenderer>();
        }
        GameObject fence = Make("ElectricFence", null, 6, 6, "Object", "Objects");
        Circle(fence, 2);
        fence.AddComponent<SpriteRenderer>();
        fence.AddComponent<Electric>().ElectricityPrefab = electricity;

        GameObject music = Make("Music");
        music.AddComponent<AudioSource>();
        music.AddComponent<MusicManager>();
    }
}
