/*
 * Checks single rules on a host with no match running. Each test spawns drones through the
 * player's Cmd_SpawnDrone and NPCs from the spawner's prefab, then calls game commands directly
 * and advances the game by frames or wait commands.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The rules the match jobs rest on, on a host alone, with drones and NPCs spawned by the game's
// own commands.
public class RulesTests : Play
{
    readonly PlayerNetwork player;

    public RulesTests()
    {
        Do("click HostButton", "wait 0.2");
        player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerNetwork>();
    }

    DroneController SpawnDrone(int number)
    {
        // The drone is then found by its exact position at the spawn object named Player plus the
        // number; Single fails if no drone or more than one drone sits there.
        player.Cmd_SpawnDrone(player.gameObject, number, 2);
        Vector3 at = Find("Player" + number).transform.position;
        return Object.FindObjectsOfType<DroneController>().Single(d => d.transform.position == at);
    }

    NPCController SpawnNpc(Vector3 at, int gunLevel = 0)
    {
        GameObject npc = Object.Instantiate(Find("NPCSpawner").GetComponent<NPCSpawner>().mNPCPrefab, at, Quaternion.identity);
        NetworkServer.Spawn(npc);
        if (gunLevel > 0) npc.GetComponent<NPCController>().Cmd_GiveActualGun(gunLevel);
        return npc.GetComponent<NPCController>();
    }

    /// <summary>
    /// Health read as the x scale of the green bar: 1 when full, lower after damage.
    /// </summary>
    static float Health(Component c) => c.GetComponent<Health>().healthbar.transform.Find("Green").localScale.x;

    bool Hits(Component target, NPCController sender, uint senderDrone)
    {
        float before = Health(target);
        // Fires one bullet from the sender at the target, passing the sender's net id and the
        // given drone id; the tests pass 0 as the drone id for a free NPC's bullet.
        sender.Cmd_CreateAndShootBullet(1, target.transform.position, 0, sender.netId.Value, senderDrone);
        runner.Frame();
        runner.Frame();
        // After two frames, any drop in the green bar counts as a hit.
        return Health(target) < before;
    }

    [Fact]
    public void BulletsHitByWhoSentThem()
    {
        DroneController d1 = SpawnDrone(1), d2 = SpawnDrone(2);
        NPCController free1 = SpawnNpc(new Vector3(-30, -30, 0)), free2 = SpawnNpc(new Vector3(30, -30, 0));
        NPCController own = SpawnNpc(d1.transform.position + new Vector3(3, 0, 0));
        Do("wait 0.2");
        Assert.Same(d1.gameObject, own.GetDroneOwner());
        uint one = d1.netId.Value, two = d2.netId.Value;

        // The rules under test: a drone 1 bullet hits drone 2 and free NPCs, but not drone 1 or
        // drone 1's captured NPC. A bullet with drone id 0 hits drones but not free NPCs. A drone
        // 2 bullet hits drone 1's NPC, and a sender never hits itself.
        Assert.True(Hits(d2, free1, one));
        Assert.False(Hits(d1, free1, one));
        Assert.True(Hits(d1, free1, 0));
        Assert.False(Hits(free2, free1, 0));
        Assert.True(Hits(free2, free1, one));
        Assert.False(Hits(own, free1, one));
        Assert.True(Hits(own, free1, two));
        Assert.False(Hits(free1, free1, two));

        // After a one-second wait, a bullet fired toward (18, 0, 0) must be gone 0.1 seconds
        // later.
        Do("wait 1");
        free1.Cmd_CreateAndShootBullet(1, new Vector3(18, 0, 0), 0, free1.netId.Value, 0);
        Do("wait 0.1");
        Assert.Empty(Object.FindObjectsOfType<Bullet>());
    }

    [Fact]
    public void ANPCKilledTwiceInOneFrameDropsOneGun()
    {
        NPCController npc = SpawnNpc(new Vector3(0, -30, 0), 2);
        Do("wait 0.05");
        // Two lethal hits in the same frame must leave the NPC dead with exactly one ground gun
        // dropped.
        npc.GetComponent<Health>().Cmd_TakeDamage(100);
        npc.GetComponent<Health>().Cmd_TakeDamage(100);
        Do("wait 0.1");
        Assert.True(npc.IsDead);
        Assert.Single(Object.FindObjectsOfType<GroundGun>());
    }

    [Fact]
    public void AFreeNPCFleesAThreatWithinOneStepOfIt()
    {
        NPCController npc = SpawnNpc(new Vector3(0, -30, 0));
        Movement movement = npc.GetComponent<Movement>();
        // The threat is 0.01 units away, and one Flee call must put the NPC more than 0.1 units
        // from it.
        Vector3 threat = movement.Position + new Vector3(0.01f, 0, 0);
        Kinematic.Flee(movement, threat);
        Assert.True((movement.Position - threat).magnitude > 0.1f);
    }

    [Fact]
    public void AGunFiresAtOnceThenOnItsIntervalAcrossItsSprayAndNotWhileStunned()
    {
        NPCController npc = SpawnNpc(new Vector3(0, -30, 0), 4);
        Do("wait 0.05");
        float z = npc.Gun.transform.rotation.eulerAngles.z;
        npc.TryShoot();
        // Bullet angles relative to the gun's rotation, sorted and rounded to two decimals: a
        // level 4 gun fires three bullets, at -15, 0 and 15 degrees.
        float[] angles = Object.FindObjectsOfType<Bullet>().Select(b => MathHelper.AngleBetweenSigned(z, b.transform.rotation.eulerAngles.z)).OrderBy(a => a).ToArray();
        Assert.Equal(new[] { -15f, 0, 15 }, angles.Select(a => (float)System.Math.Round(a, 2)));

        // With no frames in between, 30 more calls must add no bullets, and the next 10 must add
        // exactly one more volley of three.
        for (int i = 0; i < 30; i++) npc.TryShoot();
        Assert.Equal(3, Object.FindObjectsOfType<Bullet>().Length);
        for (int i = 0; i < 10; i++) npc.TryShoot();
        Assert.Equal(6, Object.FindObjectsOfType<Bullet>().Length);

        // A stunned NPC must fire nothing over 60 calls.
        npc.ChangeStatus(NPCController.Status.Stun);
        for (int i = 0; i < 60; i++) npc.TryShoot();
        Assert.Equal(6, Object.FindObjectsOfType<Bullet>().Length);
    }

    [Fact]
    public void FormationsSpreadTheCapturedNPCsAroundTheAim()
    {
        DroneController drone = SpawnDrone(1);
        Vector3 at = drone.transform.position;
        Do("wait 0.05");
        // With the aim to the right, a single captured NPC must sit at 0 degrees from the drone.
        Match.Aim(at + new Vector3(10, 0, 0));
        SpawnNpc(at + new Vector3(2, 0, 0));
        Do("wait 0.2");
        Assert.Equal(0, MathHelper.VectorToAngle(drone.anchors[0].transform.position - at), 1);

        SpawnNpc(at + new Vector3(-2, 0, 0));
        Do("down Alpha2", "wait 0.1", "up Alpha2");
        // Two NPCs in the Alpha2 formation must sit at -60 and 60 degrees.
        Assert.Equal(new[] { -60f, 60 }, Angles(drone));
        SpawnNpc(at + new Vector3(0, 2, 0));
        Do("wait 0.1");
        // A third NPC joins at 0 degrees with the others at -90 and 90; Alpha1 then spaces all
        // three 120 degrees apart.
        Assert.Equal(new[] { -90f, 0, 90 }, Angles(drone));
        Do("down Alpha1", "wait 0.1", "up Alpha1");
        Assert.Equal(new[] { -120f, 0, 120 }, Angles(drone));
    }

    /// <summary>
    /// Measures each anchor from the drone's position, not from the anchor center, then rounds to
    /// 0.1 and sorts.
    /// </summary>
    static float[] Angles(DroneController drone) => drone.anchors
        .Select(a => (float)System.Math.Round(MathHelper.VectorToAngle(a.transform.position - drone.transform.position), 1)).OrderBy(a => a).ToArray();

    [Fact]
    public void BetterGunsInTheZoneGoToTheWeakestNPCsWhoSwapTheirOldOnes()
    {
        DroneController drone = SpawnDrone(1);
        Vector3 at = drone.transform.position;
        NPCController none = SpawnNpc(at + new Vector3(2, 0, 0)), one = SpawnNpc(at + new Vector3(-2, 0, 0), 1), three = SpawnNpc(at + new Vector3(0, 2, 0), 3);
        none.Cmd_InstantiateGroundGun(4, at + new Vector3(6, 0, 0));
        none.Cmd_InstantiateGroundGun(2, at + new Vector3(-6, 0, 0));
        Do("wait 0.05");
        // All three NPCs placed near the drone must be captured.
        Assert.Equal(3, drone.characters.Count);
        // The level 4 and level 2 guns must go to the unarmed NPC and the level 1 NPC, one gun
        // each; the level 3 NPC gets none.
        Assert.NotNull(none.groundGunToTake);
        Assert.NotNull(one.groundGunToTake);
        Assert.NotSame(none.groundGunToTake, one.groundGunToTake);
        Assert.Null(three.groundGunToTake);

        Vector3 swapAt = one.groundGunToTake.transform.position;
        int level = one.groundGunToTake.actualGun.GetComponent<ActualGun>().level;
        // Runs up to 300 frames, until the level 1 NPC holds a gun of the new gun's level.
        for (int i = 0; i < 300 && one.GunLevel() != level; i++) runner.Frame();
        Assert.Equal(level, one.GunLevel());
        // The NPC's old level 1 gun must now lie exactly where the new gun lay.
        Assert.Contains(Object.FindObjectsOfType<GroundGun>(), g => g.actualGun.GetComponent<ActualGun>().level == 1 && g.transform.position == swapAt);
    }

    [Fact]
    public void NodesLinkToTheNeighboursInSightAndPathsFollowTheLinks()
    {
        GameObject Node(int x, int y) => GameObject.FindGameObjectsWithTag("PathNode").Single(n => n.transform.position == new Vector3(x, y, 0));
        // The corner node at (-36, -36) must link to exactly its two neighbours; sorting both
        // sides by x makes the order irrelevant.
        Assert.Equal(new[] { Node(-36, -24), Node(-24, -36) }.OrderBy(n => n.transform.position.x), Node(-36, -36).GetComponent<Node>().connections.Keys.OrderBy(n => n.transform.position.x));
        // The node at (-24, 0) must not link to the node at (-12, 0).
        Assert.DoesNotContain(Node(-12, 0), Node(-24, 0).GetComponent<Node>().connections.Keys);

        var path = PathFinding.FindPath(Node(-36, -36), Node(36, 36));
        Assert.Same(Node(36, 36), path.First());
        Assert.Same(Node(-36, -36), path.Last());
        // The path runs from the goal first to the start last, and each node must be among the
        // links of the node after it.
        for (int i = 0; i + 1 < path.Count; i++) Assert.Contains(path[i], path[i + 1].GetComponent<Node>().connections.Keys);
    }

    [Fact]
    public void TheStormHurtsMoreInLaterRounds()
    {
        DroneController drone = SpawnDrone(1);
        MapController map = Find("Arena").GetComponent<MapController>();
        map.StartMatch();
        Do("wait 0.1");
        // The drone is moved to (100, 0, 0), where the storm hurts it.
        drone.transform.position = new Vector3(100, 0, 0);
        Do("wait 2.1");
        // In round one, about 2 seconds in the storm cost 0.1 of health. Once the round is set to
        // 2, another 2 seconds cost 0.3 more, leaving 0.6.
        Assert.Equal(0.9f, Health(drone), 3);
        map.CurrentRound = 2;
        Do("wait 2");
        Assert.Equal(0.6f, Health(drone), 3);
    }
}
