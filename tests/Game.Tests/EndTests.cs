/*
 * Both tests take the player's drone through the Match helpers until one drone is dead. Each then
 * runs a further 0.1 seconds before reading the screen, and checks the effects of the death and
 * the end texts shown to each side.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// How a match ends, each in its own match: a drone's death, and Victory or Defeat for its player.
public class EndTests : Match
{
    [Fact]
    public void ShootingDownTheOtherDroneWins()
    {
        Assert.True(Capture(3) && Arm());
        Input.SetKey(KeyCode.Mouse0, true);
        bool won = RunUntil(() =>
        {
            Vector3 toRival = Rival.transform.position - Drone.transform.position;
            // Closes in only while the rival is more than 10 units away, then gives no steering.
            // Aim keeps the drone pointed at the rival while Mouse0 stays held.
            Steer(toRival.magnitude > 10 ? toRival : Vector3.zero);
            Aim(Rival.transform.position);
            return Rival.IsDead;
        }, 90);
        Input.SetKey(KeyCode.Mouse0, false);
        Run(0.1f);
        Assert.True(won);
        Assert.Contains("Explode", Rival.transform.Find("Explosion").GetComponent<Animator>().triggers);
        Assert.Null(Rival.GetComponent<CircleCollider2D>());
        Assert.True(Shows("PlayersRemaining: Drones remaining: 1"));
        Assert.True(Shows("EndingText: Victory!"));
        Assert.False(Shows("Defeat!"));
    }

    [Fact]
    public void TheStormKillsADroneLeftOutsideAndItsPlayerIsDefeated()
    {
        Assert.True(Capture(2));
        GameObject[] captured = Drone.characters.ToArray();
        Transform green = Drone.GetComponent<Health>().healthbar.transform.Find("Green");
        Assert.True(Chase(() => new Vector3(-90, 0, 0), () => green.localScale.x < 1, 20));
        // The first damage outside cuts the green bar from 1 to 0.5, so two such hits empty it;
        // the next check allows 2.1 seconds for the death.
        Assert.Equal(0.5f, green.localScale.x, 3);
        Assert.True(RunUntil(() => Drone.IsDead, 2.1f));
        Run(0.1f);
        Assert.Empty(Drone.characters);
        // A drone's death frees every NPC it had captured, not only its entry in characters.
        Assert.All(captured, npc => Assert.True(npc.GetComponent<NPCController>().IsFree()));
        Assert.True(Shows("PlayersRemaining: Drones remaining: 1"));
        Assert.True(Shows("EndingText: Defeat!"));
        Assert.True(Shows("Position: You finished #2"));
        Assert.False(Shows("Victory!"));
    }
}
