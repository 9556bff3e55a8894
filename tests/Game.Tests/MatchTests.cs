/*
 * Plays whole match scenarios through the Match base class: each test drives keys, the mouse aim
 * and the wheel, advances the game by frames or by time, and asserts on drones, NPCs, bullets and
 * printed text. Drone, Rival and Free are read live from the base class, so each assertion depends
 * on what the earlier steps of the same test left behind. Capture and Arm must succeed before the
 * formation and gun checks that follow them. A destroyed Unity object converts to false, which
 * lets several assertions accept an object that is already gone.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The match jobs, each in a match that a host and a joined program started.
public class MatchTests : Match
{

    // The turn from each anchor of the formation to the next, around the drone.
    float[] Steps()
    {
        // Angle of each anchor as seen from the anchor center, in the order of the anchors list.
        float[] angles = Drone.anchors.Select(a => MathHelper.VectorToAngle(a.transform.position - Drone.anchorCenter.transform.position)).ToArray();
        // Pairs each angle with the one before it, so n anchors give n-1 steps and one anchor or
        // none gives an empty array. For example, anchors at 0, 120 and 240 degrees give steps of
        // 120 and 120.
        return angles.Skip(1).Select((a, i) => MathHelper.AngleBetweenSigned(angles[i], a)).ToArray();
    }

    [Fact]
    public void PhaseOneShowsAndNPCsSpawn()
    {
        Assert.True(Shows("ZoneClosing: Phase 1: Gather humans"));
        // Waits up to 6 seconds for exactly 12 NPC controllers to exist; any other count keeps it
        // waiting until the limit.
        Assert.True(RunUntil(() => Match.All<NPCController>().Length == 12, 6));
    }

    [Fact]
    public void WasdFliesTheDroneAndTheCameraFollows()
    {
        Vector3 start = Drone.transform.position;
        Input.SetKey(KeyCode.D, true);
        Run(1);
        Input.SetKey(KeyCode.D, false);
        // One second with D held must move the drone 9.5 to 10.5 units to the right, about 10
        // units a second, while y stays equal to three decimals.
        Assert.InRange(Drone.transform.position.x - start.x, 9.5f, 10.5f);
        Assert.Equal(start.y, Drone.transform.position.y, 3);
        Vector3 camera = Camera.main.transform.position;
        // The main camera must sit exactly over the drone at z -10.
        Assert.Equal(new Vector3(Drone.transform.position.x, Drone.transform.position.y, -10), camera);
    }

    [Fact]
    public void TheZoneCapturesFreeNPCsIntoTheFormation()
    {
        Assert.True(Capture(3));
        Run(1);
        // Every captured NPC must be owned by the drone and have the first server connection as
        // its network authority. It must also be either on its way to a ground gun or within 0.5
        // of the anchor that has its own index.
        foreach (GameObject npc in Drone.characters)
        {
            Assert.Same(Drone.gameObject, npc.GetComponent<NPCController>().GetDroneOwner());
            Assert.Same(NetworkServer.connections[0], npc.GetComponent<NetworkIdentity>().clientAuthorityOwner);
            Vector3 anchor = Drone.anchors[Drone.characters.IndexOf(npc)].transform.position;
            bool sentToAGun = npc.GetComponent<NPCController>().groundGunToTake != null;
            Assert.True(sentToAGun || (npc.transform.position - anchor).magnitude < 0.5f);
        }
        // One anchor for each captured NPC.
        Assert.Equal(Drone.characters.Count, Drone.anchors.Count);
    }

    [Fact]
    public void KeysMouseAndWheelShapeTheFormation()
    {
        Assert.True(Capture(3));
        Vector3 center = Drone.anchorCenter.transform.position;
        // Aiming straight above the anchor center must turn the center to 90 degrees around z.
        Match.Aim(center + new Vector3(0, 10, 0));
        Run(0.1f);
        Assert.Equal(90, Drone.anchorCenter.transform.rotation.eulerAngles.z, 1);
        // While the right mouse button is held, aiming to the left must leave the rotation at 90.
        Input.SetKey(KeyCode.Mouse1, true);
        Match.Aim(center + new Vector3(-10, 0, 0));
        Run(0.1f);
        Assert.Equal(90, Drone.anchorCenter.transform.rotation.eulerAngles.z, 1);
        Input.SetKey(KeyCode.Mouse1, false);

        Do("down Alpha2");
        Run(0.1f);
        Do("up Alpha2");
        // Alpha2 spreads the anchors over a half circle: with 3 anchors, each step is 180/2 = 90
        // degrees.
        Assert.All(Steps(), step => Assert.Equal(180f / (Drone.anchors.Count - 1), step, 1));
        Do("down Alpha1");
        Run(0.1f);
        Do("up Alpha1");
        // Alpha1 spreads them over the full circle: with 3 anchors, each step is 360/3 = 120
        // degrees, at a radius of 5 from the center.
        Assert.All(Steps(), step => Assert.Equal(360f / Drone.anchors.Count, step, 1));
        Assert.Equal(5, (Drone.anchors[0].transform.position - Drone.anchorCenter.transform.position).magnitude, 2);

        Do("scroll 3");
        Run(0.2f);
        // Scrolling up by 3 must leave distanceToNpc at exactly 6.5.
        Assert.Equal(6.5f, Drone.distanceToNpc);
        Do("scroll -30");
        Run(1);
        // A large downward scroll must stop at 4 and go no lower, and the anchors follow it to a
        // radius of 4.
        Assert.Equal(4f, Drone.distanceToNpc);
        Assert.Equal(4, (Drone.anchors[0].transform.position - Drone.anchorCenter.transform.position).magnitude, 2);
    }

    [Fact]
    public void CapturedNPCsTakeGroundGunsAndFireThem()
    {
        Assert.True(Capture(2));
        // The shooting checks begin only after phase 2 is shown, which must happen within 10
        // seconds.
        Assert.True(RunUntil(() => Shows("ZoneClosing: Phase 2: Fight to DEATH!"), 10));
        Assert.True(Arm());
        // Picks the first captured NPC with a gun level above 0; its Gun must be the ActualGun
        // found among its children.
        NPCController armed = Drone.characters.Select(c => c.GetComponent<NPCController>()).First(n => n.GunLevel() > 0);
        Assert.Same(armed.Gun, armed.GetComponentInChildren<ActualGun>());

        Match.Aim(Rival.transform.position);
        Input.SetKey(KeyCode.Mouse0, true);
        // Fire is held only until the first bullet appears, which must happen within 2 seconds.
        Assert.True(RunUntil(() => Match.All<Bullet>().Length > 0, 2));
        Input.SetKey(KeyCode.Mouse0, false);
        Bullet bullet = Match.All<Bullet>()[0];
        Vector3 from = bullet.transform.position;
        Run(0.2f);
        // In 0.2 seconds the bullet must either cover more than 4 units, which is faster than 20
        // units a second, or already be destroyed.
        Assert.True(!bullet || (bullet.transform.position - from).magnitude > 4);
        // The bullet must be gone within 1.5 seconds.
        Assert.True(RunUntil(() => !bullet, 1.5f));
    }

    [Fact]
    public void FreeNPCsWanderDefendAndGoForGuns()
    {
        // Start position of each free NPC, keyed by its controller.
        var before = Free.ToDictionary(n => n, n => n.transform.position);
        Run(2);
        // At least one NPC that is not destroyed must have moved more than 1 unit in 2 seconds;
        // p.Key is false for destroyed ones.
        Assert.Contains(before, p => p.Key && (p.Key.transform.position - p.Value).magnitude > 1);
        // Within 30 seconds, some free NPC must hold a gun or be heading for a ground gun.
        Assert.True(RunUntil(() => Free.Any(n => n.GunLevel() > 0 || n.groundGunToTake != null), 30));

        // The target is the free NPC with the lowest gun level and, among equals, the one nearest
        // the drone.
        NPCController target = Free.OrderBy(n => n.GunLevel()).ThenBy(n => (n.transform.position - Drone.transform.position).magnitude).First();
        // Chases the target for up to 30 seconds, until its NPCAI names this drone as its enemy.
        Assert.True(Chase(() => target.transform.position, () => target.GetComponent<NPCAI>().enemyDrone == Drone.gameObject, 30));
        Vector3 was = target.transform.position;
        float distance = (was - Drone.transform.position).magnitude;
        Run(0.1f);
        // After 0.1 seconds, the target must either have been captured or be farther from the
        // drone than before.
        Assert.True(!target.IsFree() || (target.transform.position - Drone.transform.position).magnitude > distance);
    }

    [Fact]
    public void AGrenadeStunsTheNPCsInItsAreaAndStunnedNPCsAreLeftBehind()
    {
        Assert.True(Capture(2));
        // The formation is tightened by scrolling down before the drone flies to (-9, -9).
        Do("scroll -10");
        Assert.True(Chase(() => new Vector3(-9, -9, 0), () => (Drone.transform.position - new Vector3(-9, -9, 0)).magnitude < 1, 10));
        Run(1);
        // The grenade is aimed 2 units above the drone.
        Vector3 target = Drone.transform.position + new Vector3(0, 2, 0);
        Match.Aim(target);
        Do("down Space");
        Run(0.1f);
        // While Space is held, exactly one sprite named AOE must exist; Single throws if there is
        // none or more than one.
        GameObject area = Match.All<SpriteRenderer>().Select(s => s.gameObject).Single(g => g.name == "AOE");
        Do("up Space");
        Run(0.05f);
        // Releasing Space must remove the area, launch exactly one missile and dim the grenade
        // icon to alpha 0.3.
        Assert.False(area);
        Assert.Single(Match.All<LauncherMissile>());
        Assert.Equal(0.3f, Drone.transform.Find("Grenade").GetComponent<SpriteRenderer>().color.a);
        Assert.True(RunUntil(() => Match.All<LauncherMissile>().Length == 0, 3));
        ExplosionAutoDeleter boom = Match.All<ExplosionAutoDeleter>().Single(e => e.name == "Explosion");
        Vector3 explosion = boom.transform.position;
        // The explosion must land within 0.5 of the aim point and be gone within 1.1 seconds.
        Assert.True((explosion - target).magnitude < 0.5f);
        Assert.True(RunUntil(() => !boom, 1.1f));
        NPCController[] stunned = Match.All<NPCController>().Where(n => n.GetStatus() == NPCController.Status.Stun).ToArray();
        // Every stunned NPC must be within 4.5 units of the explosion. At least one stunned NPC
        // must still be captured and carry a StunController child.
        Assert.All(stunned, n => Assert.True((n.transform.position - explosion).magnitude < 4.5f));
        NPCController npc = stunned.First(n => !n.IsFree());
        Assert.NotNull(npc.GetComponentInChildren<StunController>());

        // Flying 20 units down must leave that stunned NPC behind within 2 seconds: it becomes
        // free, leaves the drone's characters and loses its client authority.
        Assert.True(Chase(() => Drone.transform.position + new Vector3(0, -20, 0), () => npc.IsFree(), 2));
        Assert.DoesNotContain(npc.gameObject, Drone.characters);
        Assert.Null(npc.GetComponent<NetworkIdentity>().clientAuthorityOwner);
        // The stun must wear off within 3.5 seconds, and the grenade icon must be back to full
        // alpha.
        Assert.True(RunUntil(() => npc.GetStatus() == NPCController.Status.Normal, 3.5f));
        Assert.Equal(1f, Drone.transform.Find("Grenade").GetComponent<SpriteRenderer>().color.a);
    }

    [Fact]
    public void ShotNPCsLoseHealthAndDieDroppingTheirGuns()
    {
        Assert.True(Capture(2) && Arm());
        // Only NPCs that die during this test count, so the ones already dead are set aside.
        NPCController[] deadBefore = Match.All<NPCController>().Where(n => n.IsDead).ToArray();
        Input.SetKey(KeyCode.Mouse0, true);
        bool dead = RunUntil(() =>
        {
            // On every frame, the nearest free NPC is picked again and aimed at.
            NPCController target = Free.OrderBy(n => (n.transform.position - Drone.transform.position).magnitude).First();
            Vector3 toTarget = target.transform.position - Drone.transform.position;
            // Keeps the drone 13 to 15 units from the target. At 20 units it steers toward the
            // target, at 10 it steers away using the negated vector, and at 14 it stops.
            Steer(toTarget.magnitude > 15 ? toTarget : toTarget.magnitude < 13 ? -1 * toTarget : Vector3.zero);
            Match.Aim(target.transform.position);
            return Match.All<NPCController>().Any(n => n.IsDead && !deadBefore.Contains(n));
        }, 60);
        Input.SetKey(KeyCode.Mouse0, false);
        // Fire and steering are released before asserting, so a failed wait leaves no input held.
        Steer(Vector3.zero);
        Assert.True(dead);
        NPCController deadNpc = Match.All<NPCController>().First(n => n.IsDead && !deadBefore.Contains(n));
        // A dead NPC must show a reduced green bar, no longer have a Movement component and hide
        // its health bar.
        Assert.True(deadNpc.GetComponent<Health>().healthbar.transform.Find("Green").localScale.x < 1);
        Assert.Null(deadNpc.GetComponent<Movement>());
        Assert.False(deadNpc.GetComponent<Health>().healthbar.activeInHierarchy);
        Vector3 at = deadNpc.transform.position;
        // If it had a gun, a ground gun must lie within 0.01 of the spot where it died.
        Assert.True(deadNpc.Gun == null || Match.All<GroundGun>().Any(g => (g.transform.position - at).magnitude < 0.01f));
        Run(1);
        // The body must not move during the following second.
        Assert.Equal(at, deadNpc.transform.position);
    }

    [Fact]
    public void TheElectricFenceSparksAndSparksDeleteThemselves()
    {
        // Sparks are the ExplosionAutoDeleter objects named Electricity.
        ExplosionAutoDeleter[] Sparks() => Match.All<ExplosionAutoDeleter>().Where(e => e.name == "Electricity").ToArray();
        Vector3 fence = GameObject.Find("ElectricFence").transform.position;
        // Flies at the fence for up to 20 seconds, until a spark appears within 1.5 units of the
        // drone.
        Assert.True(Chase(() => fence, () => Sparks().Any(s => (s.transform.position - Drone.transform.position).magnitude < 1.5f), 20));
        // Flies toward a point 30 units above the fence until the drone is more than 10 away; the
        // result of this chase is not asserted.
        Chase(() => fence + new Vector3(0, 30, 0), () => (Drone.transform.position - fence).magnitude > 10, 5);
        ExplosionAutoDeleter[] sparks = Sparks();
        // Only the sparks present at this moment are tracked, and each must destroy itself within
        // 0.6 seconds.
        Assert.True(RunUntil(() => sparks.All(s => !s), 0.6f));
    }

    [Fact]
    public void TheStormRoundsShrinkTheSafeZoneAndTheMinimap()
    {
        // The storm must start within 40 seconds, and its 10-second warning must already have been
        // shown.
        Assert.True(RunUntil(() => Shows("ZoneClosing: Storm closing in!"), 40));
        Assert.True(Shows("ZoneClosing: Storm closing in 10 seconds"));
        Run(2);
        // Two seconds into the storm, the danger mask's x scale must be 97 and the minimap
        // camera's size must be 48.
        Assert.Equal(97, GameObject.FindGameObjectWithTag("DangerMask").transform.localScale.x);
        Assert.Equal(48, GameObject.FindGameObjectWithTag("MinimapCamera").GetComponent<Camera>().orthographicSize);
    }
}
