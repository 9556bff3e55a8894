/*
 * Each test hosts or joins from this process and starts the other programs as child processes. It
 * drives them with text commands through Tell, and reads their screens with Look and Screen. Runs
 * use real time so the broadcast and the network messages arrive between the waits.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// Two or three programs on one machine: this test hosts, the others are the start (example/) run
// as child processes and fed their commands.
public class LanTests : Play
{
    public LanTests() : base(realTime: true) { }

    /// <summary>
    /// The half-second wait gives the host time to start before any child program looks for its
    /// broadcast.
    /// </summary>
    void Host() => Do("click HostButton", "wait 0.5");

    [Fact]
    public void JoinFindsTheHostsBroadcastAndBackReturns()
    {
        Host();
        Other other = Join();
        Assert.Contains("[ConnectButton]", Look(other));
        other.Tell("click BackButton");
        string menu = Look(other);
        Assert.Contains("[HostButton]", menu);
        Assert.DoesNotContain("[ConnectButton]", menu);
    }

    [Fact]
    public void ConnectJoinsAndWithNoHostTheMenuComesBack()
    {
        Host();
        Connect();
        Assert.True(Shows("NetworkText: Player 2 Connected!\nTotal Players: 2"));
        Other late = Join();
        Do("press Escape", "click MenuButton", "wait 0.5");
        late.Tell("click ConnectButton");
        // The host has already gone back to the menu, so the late client's connect fails. The next
        // two checks show the menu stays hidden at first and comes back within five seconds.
        Assert.True(Until(() => late.Screen.Contains("Error: StartClient failed")));
        Assert.DoesNotContain("[HostButton]", Look(late));
        late.Tell("wait 5");
        Assert.Contains("[HostButton]", Look(late));
    }

    [Fact]
    public void AConnectionAfterTheMatchStartedIsRefused()
    {
        Host();
        Connect();
        Other late = Join();
        Do("press Return", "wait 0.5");
        late.Tell("click ConnectButton");
        // Once the match has started, the late client gets only the waiting text and half a second
        // later is back at the menu. The host never announces a third player, and its connection
        // count stays at two.
        Assert.True(Until(() => late.Screen.Contains("Waiting for Server to Start Game")));
        late.Tell("wait 0.5");
        Assert.Contains("[HostButton]", Look(late));
        Assert.False(Shows("Player 3 Connected!"));
        Assert.Equal(2, NetworkServer.connections.Count);
    }

    [Fact]
    public void TheJoinedPlayerCountsAndItsVMakesItAViewer()
    {
        Host();
        Other other = Connect();
        other.Tell("press V");
        Assert.True(Until(() => Shows("NetworkPlayersText: Players: 1 | Viewers: 1")));
    }

    [Fact]
    public void EnterWithTwoPlayingStartsTheMatchAndAViewerGetsTheWideCamera()
    {
        Host();
        Connect();
        Other viewer = Connect();
        viewer.Tell("press V");
        Assert.True(Until(() => Shows("Players: 2 | Viewers: 1")));
        Do("press Return", "wait 0.5");
        DroneController[] drones = UnityEngine.Object.FindObjectsOfType<DroneController>();
        Assert.Equal(2, drones.Length);
        for (int n = 1; n <= 2; n++)
        {
            // Each drone is tied to its spawn point PlayerN by position, and player n must wear
            // skins[n - 1].
            DroneController drone = drones.Single(d => d.transform.position == GameObject.Find("Player" + n).transform.position);
            Assert.Same(drone.skins[n - 1], drone.anchorCenter.transform.Find("DroneSprite").GetComponent<SpriteRenderer>().sprite);
        }
        // Starting the match stops the discovery broadcast and removes GameText.
        Assert.False(CustomNetworkDiscovery.m_Instance.running);
        Assert.False(Find("GameText"));
        Assert.True(Shows("PlayersRemaining: Drones remaining: 2"));
        Assert.True(Shows("ZoneClosing: Phase 1: Gather humans"));
        // The viewer's screen shows the wide camera as size 200.
        Assert.Contains("size 200", Look(viewer));

        // Kills the drone that this program does not own. The host then shows Victory, while the
        // viewer sees the count drop to one and neither end text.
        drones.Single(d => !d.hasAuthority).GetComponent<Health>().Cmd_TakeDamage(1000);
        Assert.True(Until(() => Shows("EndingText: Victory!") && viewer.Screen.Contains("Drones remaining: 1")));
        // The return value is unused, so this call is made only so that viewer.Screen is current
        // for the checks that follow.
        Look(viewer);
        Assert.DoesNotContain("Victory!", viewer.Screen);
        Assert.DoesNotContain("Defeat!", viewer.Screen);
    }

    [Fact]
    public void LeavingShowsTheLostPlayerRemovesItsDroneAndTheHostsLeavingEndsTheClients()
    {
        Host();
        Other other = Connect();
        other.Quit();
        Assert.True(Until(() => Shows("NetworkText: Player 2 Connection Lost!\nTotal Players: 1")));
        Connect();
        Other last = Connect();
        Do("press Return", "wait 0.5");
        // The host and the two clients that connected after the quit each have a drone.
        Assert.True(Shows("Drones remaining: 3"));
        last.Tell("press Escape", "click MenuButton");
        // A client leaving through the menu removes its drone for the host as well, not only the
        // drone count.
        Assert.True(Until(() => Shows("Drones remaining: 2")));
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<DroneController>().Length);
        Other staying = others[1];
        Do("press Escape", "click MenuButton", "wait 0.5");
        Assert.Contains("[HostButton]", Look(staying));
    }

    [Fact]
    public void AJoinedPlayerSeesTheMatchAndFliesItsOwnDroneFromItsOwnProgram()
    {
        // The roles are swapped: a child program hosts, and this process joins it.
        var host = new Other();
        others.Add(host);
        host.Tell("click HostButton");
        Do("click JoinButton");
        // The join screen fills in the host's address from the broadcast it received.
        Assert.True(Until(() => Shows("IpAddress: 127.0.0.1")));
        Do("click ConnectButton");
        Assert.True(Until(() => Shows("NetworkPlayersText: Players: 2 | Viewers: 0")));
        host.Tell("press Return");
        Assert.True(Until(() => Shows("Drones remaining: 2") && Shows("Phase 1: Gather humans") && Object.FindObjectsOfType<NPCController>().Length > 0 && !Find("GameText")));
        DroneController drone = Object.FindObjectsOfType<DroneController>().Single(d => d.hasAuthority);
        // Holding A for one second must leave the drone between x 9 and 11, with the camera
        // following it on x.
        Do("down A", "wait 1", "up A", "wait 0.2");
        Assert.InRange(drone.transform.position.x, 9, 11);
        Assert.Equal(drone.transform.position.x, Camera.main.transform.position.x);
        // The host's screen lists the drone's sprite at the same position, so the move reaches the
        // other program.
        Assert.Contains("Player/Drone/AnchorCenter/DroneSprite at " + drone.transform.position, Look(host));
    }
}
