using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The match jobs, played in order in one match that a host and a joined program started.
[TestCaseOrderer("ByName", "Game.Tests")]
public class MatchTests : IClassFixture<Match>
{
    readonly Match match;
    DroneController Drone => match.Drone;

    public MatchTests(Match match) { this.match = match; }

    // The turn from each anchor of the formation to the next, around the drone.
    float[] Steps()
    {
        float[] angles = Drone.anchors.Select(a => MathHelper.VectorToAngle(a.transform.position - Drone.anchorCenter.transform.position)).ToArray();
        return angles.Skip(1).Select((a, i) => MathHelper.AngleBetweenSigned(angles[i], a)).ToArray();
    }

    [Fact]
    public void T01_PhaseOneShowsAndNPCsSpawn()
    {
        Assert.True(match.Shows("ZoneClosing: Phase 1: Gather humans"));
        Assert.True(match.RunUntil(() => Match.All<NPCController>().Length == 12, 6));
    }

    [Fact]
    public void T02_WasdFliesTheDroneAndTheCameraFollows()
    {
        Vector3 start = Drone.transform.position;
        Input.SetKey(KeyCode.D, true);
        match.Run(1);
        Input.SetKey(KeyCode.D, false);
        Assert.InRange(Drone.transform.position.x - start.x, 9.5f, 10.5f);
        Assert.Equal(start.y, Drone.transform.position.y, 3);
        Vector3 camera = Camera.main.transform.position;
        Assert.Equal(new Vector3(Drone.transform.position.x, Drone.transform.position.y, -10), camera);
    }

    [Fact]
    public void T03_TheZoneCapturesFreeNPCsIntoTheFormation()
    {
        Assert.True(match.Capture(3));
        match.Run(1);
        foreach (GameObject npc in Drone.characters)
        {
            Assert.Same(Drone.gameObject, npc.GetComponent<NPCController>().GetDroneOwner());
            Assert.Same(NetworkServer.connections[0], npc.GetComponent<NetworkIdentity>().clientAuthorityOwner);
            Vector3 anchor = Drone.GetTarget(npc);
            Assert.True((npc.transform.position - anchor).magnitude < 0.5f);
        }
        Assert.Equal(Drone.characters.Count, Drone.anchors.Count);
    }

    [Fact]
    public void T04_KeysMouseAndWheelShapeTheFormation()
    {
        Vector3 center = Drone.anchorCenter.transform.position;
        Match.Aim(center + new Vector3(0, 10, 0));
        match.Run(0.1f);
        Assert.Equal(90, Drone.anchorCenter.transform.rotation.eulerAngles.z, 1);
        Input.SetKey(KeyCode.Mouse1, true);
        Match.Aim(center + new Vector3(-10, 0, 0));
        match.Run(0.1f);
        Assert.Equal(90, Drone.anchorCenter.transform.rotation.eulerAngles.z, 1);
        Input.SetKey(KeyCode.Mouse1, false);

        match.Do("down Alpha2");
        match.Run(0.1f);
        match.Do("up Alpha2");
        Assert.All(Steps(), step => Assert.Equal(180f / (Drone.anchors.Count - 1), step, 1));
        match.Do("down Alpha1");
        match.Run(0.1f);
        match.Do("up Alpha1");
        Assert.All(Steps(), step => Assert.Equal(360f / Drone.anchors.Count, step, 1));
        Assert.Equal(5, (Drone.anchors[0].transform.position - Drone.anchorCenter.transform.position).magnitude, 2);

        match.Do("scroll 3");
        match.Run(0.2f);
        Assert.Equal(6.5f, Drone.distanceToNpc);
        match.Do("scroll -30");
        match.Run(1);
        Assert.Equal(4f, Drone.distanceToNpc);
        Assert.Equal(4, (Drone.anchors[0].transform.position - Drone.anchorCenter.transform.position).magnitude, 2);
    }

    [Fact]
    public void T05_CapturedNPCsTakeGroundGunsAndFireThem()
    {
        Assert.True(match.Shows("ZoneClosing: Phase 2: Fight to DEATH!") || match.RunUntil(() => match.Shows("Phase 2"), 10));
        Assert.True(match.Arm());
        NPCController armed = Drone.characters.Select(c => c.GetComponent<NPCController>()).First(n => n.GunLevel() > 0);
        Assert.Same(armed.Gun, armed.GetComponentInChildren<ActualGun>());

        Match.Aim(match.Rival.transform.position);
        Input.SetKey(KeyCode.Mouse0, true);
        Assert.True(match.RunUntil(() => Match.All<Bullet>().Length > 0, 2));
        Input.SetKey(KeyCode.Mouse0, false);
        Bullet bullet = Match.All<Bullet>()[0];
        Vector3 from = bullet.transform.position;
        match.Run(0.2f);
        Assert.True(!bullet || (bullet.transform.position - from).magnitude > 4);
        Assert.True(match.RunUntil(() => !bullet, 1.5f));
    }

    [Fact]
    public void T06_FreeNPCsWanderDefendAndGoForGuns()
    {
        var before = match.Free.ToDictionary(n => n, n => n.transform.position);
        match.Run(2);
        Assert.Contains(before, p => p.Key && (p.Key.transform.position - p.Value).magnitude > 1);
        Assert.True(match.RunUntil(() => match.Free.Any(n => n.GunLevel() > 0 || n.groundGunToTake != null), 30));

        NPCController target = match.Free.OrderBy(n => (n.transform.position - Drone.transform.position).magnitude).First();
        Assert.True(match.Chase(() => target.transform.position, () => target.GetComponent<NPCAI>().enemyDrone == Drone.gameObject, 30));
        Vector3 was = target.transform.position;
        float distance = (was - Drone.transform.position).magnitude;
        match.Run(0.1f);
        Assert.True(!target.IsFree() || (target.transform.position - Drone.transform.position).magnitude > distance);
    }

    [Fact]
    public void T07_AGrenadeStunsTheNPCsInItsAreaAndStunnedNPCsAreLeftBehind()
    {
        Assert.True(match.Capture(2));
        match.Run(1);
        GameObject npc = Drone.characters[0];
        Match.Aim(npc.transform.position);
        match.Do("down Space");
        match.Run(0.1f);
        GameObject aoe = Match.All<SpriteRenderer>().Select(s => s.gameObject).Single(g => g.name == "AOE");
        match.Do("up Space");
        match.Run(0.05f);
        Assert.False(aoe);
        Assert.True(Match.All<LauncherMissile>().Length == 1);
        Assert.Equal(0.3f, Drone.transform.Find("Grenade").GetComponent<SpriteRenderer>().color.a);
        Assert.True(match.RunUntil(() => npc.GetComponent<NPCController>().GetStatus() == NPCController.Status.Stun, 3));
        Assert.Empty(Match.All<LauncherMissile>());
        Assert.NotNull(npc.GetComponentInChildren<StunController>());

        Assert.True(match.Chase(() => Drone.transform.position + new Vector3(0, -20, 0), () => npc.GetComponent<NPCController>().IsFree(), 2));
        Assert.DoesNotContain(npc, Drone.characters);
        Assert.Null(npc.GetComponent<NetworkIdentity>().clientAuthorityOwner);
        Assert.True(match.RunUntil(() => npc.GetComponent<NPCController>().GetStatus() == NPCController.Status.Normal, 3.5f));
        Assert.Equal(1f, Drone.transform.Find("Grenade").GetComponent<SpriteRenderer>().color.a);
    }

    [Fact]
    public void T08_ShotNPCsLoseHealthAndDieDroppingTheirGuns()
    {
        Assert.True(match.Capture(2) && match.Arm());
        Input.SetKey(KeyCode.Mouse0, true);
        bool hurt = false;
        bool dead = match.RunUntil(() =>
        {
            hurt |= match.Free.Any(n => n.GetComponent<Health>().healthbar.transform.Find("Green").localScale.x < 1);
            NPCController target = match.Free.OrderBy(n => (n.transform.position - Drone.transform.position).magnitude).First();
            Vector3 toTarget = target.transform.position - Drone.transform.position;
            match.Steer(toTarget.magnitude > 15 ? toTarget : toTarget.magnitude < 13 ? -1 * toTarget : Vector3.zero);
            Match.Aim(target.transform.position);
            return Match.All<NPCController>().Any(n => n.IsDead);
        }, 60);
        Input.SetKey(KeyCode.Mouse0, false);
        match.Steer(Vector3.zero);
        Assert.True(hurt && dead);
        NPCController deadNpc = Match.All<NPCController>().First(n => n.IsDead);
        Assert.Null(deadNpc.GetComponent<Movement>());
        Assert.False(deadNpc.GetComponent<Health>().healthbar.activeInHierarchy);
        Vector3 at = deadNpc.transform.position;
        Assert.True(deadNpc.Gun == null || Match.All<GroundGun>().Any(g => (g.transform.position - at).magnitude < 0.01f));
        match.Run(1);
        Assert.Equal(at, deadNpc.transform.position);
    }

    [Fact]
    public void T09_TheElectricFenceSparksAndSparksDeleteThemselves()
    {
        Vector3 fence = GameObject.Find("ElectricFence").transform.position;
        Assert.True(match.Chase(() => fence, () => Match.All<ExplosionAutoDeleter>().Any(e => e.name == "Electricity"), 20));
        match.Chase(() => fence + new Vector3(0, 30, 0), () => (Drone.transform.position - fence).magnitude > 10, 5);
        Assert.True(match.RunUntil(() => !Match.All<ExplosionAutoDeleter>().Any(e => e.name == "Electricity"), 0.6f));
    }

    [Fact]
    public void T10_TheStormRoundsShrinkTheSafeZoneAndTheMinimap()
    {
        Assert.True(match.RunUntil(() => match.Shows("ZoneClosing: Storm closing in!"), 40));
        Assert.True(match.Shows("ZoneClosing: Storm closing in 10 seconds"));
        match.Run(2);
        Assert.Equal(97, GameObject.FindGameObjectWithTag("DangerMask").transform.localScale.x);
        Assert.Equal(48, GameObject.FindGameObjectWithTag("MinimapCamera").GetComponent<Camera>().orthographicSize);
    }

    [Fact]
    public void T11_TheStormHurtsADroneOutsideTheZone()
    {
        Transform green = Drone.GetComponent<Health>().healthbar.transform.Find("Green");
        float before = green.localScale.x;
        Assert.True(match.Chase(() => new Vector3(-60, 0, 0), () => Drone.transform.position.magnitude > 50, 10));
        Assert.True(match.RunUntil(() => green.localScale.x < before, 2.2f));
    }
}
