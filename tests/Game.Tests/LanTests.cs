using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// Two or three programs on one machine: this test hosts, the others are the start (example/) run
// as child processes and fed their commands.
public class LanTests : Play
{
    readonly List<Process> others = new List<Process>();
    readonly Dictionary<Process, StringBuilder> shown = new Dictionary<Process, StringBuilder>();

    public LanTests() : base(realTime: true) { }

    Process Start()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        var other = Process.Start(start);
        var text = new StringBuilder();
        other.OutputDataReceived += (_, e) => { lock (text) text.AppendLine(e.Data); };
        other.BeginOutputReadLine();
        others.Add(other);
        shown[other] = text;
        return other;
    }

    static void Tell(Process other, params string[] commands)
    {
        foreach (string command in commands) other.StandardInput.WriteLine(command);
    }

    string Screen(Process other) { lock (shown[other]) return shown[other].ToString(); }

    // What the other program's last finished `look` printed.
    string Look(Process other)
    {
        Tell(other, "look");
        int looks = Screen(other).Split("--- look").Length;
        Assert.True(Until(() => Screen(other).Split("--- look").Length > looks && Screen(other).TrimEnd().EndsWith("---")));
        return Screen(other).Split("--- look").Last();
    }

    // Runs this program's frames until the condition holds; false after the time limit.
    bool Until(Func<bool> condition, float seconds = 10)
    {
        for (var clock = Stopwatch.StartNew(); !condition(); runner.Frame())
            if (clock.Elapsed.TotalSeconds > seconds) return false;
        return true;
    }

    Process Join()
    {
        Process other = Start();
        Tell(other, "click JoinButton");
        Assert.True(Until(() => Screen(other).Contains("IpAddress: 127.0.0.1")));
        return other;
    }

    Process Connect()
    {
        Process other = Join();
        Tell(other, "click ConnectButton");
        Assert.True(Until(() => Shows("Players: " + (others.Count(o => !o.HasExited) + 1) + " | Viewers: 0")));
        return other;
    }

    void Host() => Do("click HostButton", "wait 0.5");

    [Fact]
    public void JoinFindsTheHostsBroadcastAndBackReturns()
    {
        Host();
        Process other = Join();
        Assert.Contains("[ConnectButton]", Look(other));
        Tell(other, "click BackButton");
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
        Process late = Join();
        Do("press Escape", "click MenuButton", "wait 0.5");
        Tell(late, "click ConnectButton");
        Assert.True(Until(() => Screen(late).Contains("Error: StartClient failed")));
        Assert.DoesNotContain("[HostButton]", Look(late));
        Tell(late, "wait 5");
        Assert.Contains("[HostButton]", Look(late));
    }

    [Fact]
    public void AConnectionAfterTheMatchStartedIsRefused()
    {
        Host();
        Connect();
        Process late = Join();
        Do("press Return", "wait 0.5");
        Tell(late, "click ConnectButton");
        Assert.True(Until(() => Screen(late).Contains("Waiting for Server to Start Game")));
        Tell(late, "wait 0.5");
        Assert.Contains("[HostButton]", Look(late));
        Assert.False(Shows("Player 3 Connected!"));
        Assert.Equal(2, NetworkServer.connections.Count);
    }

    [Fact]
    public void TheJoinedPlayerCountsAndItsVMakesItAViewer()
    {
        Host();
        Process other = Connect();
        Tell(other, "press V");
        Assert.True(Until(() => Shows("NetworkPlayersText: Players: 1 | Viewers: 1")));
    }

    [Fact]
    public void EnterWithTwoPlayingStartsTheMatchAndAViewerGetsTheWideCamera()
    {
        Host();
        Connect();
        Process viewer = Connect();
        Tell(viewer, "press V");
        Assert.True(Until(() => Shows("Players: 2 | Viewers: 1")));
        Do("press Return", "wait 0.5");
        DroneController[] drones = UnityEngine.Object.FindObjectsOfType<DroneController>();
        Assert.Equal(2, drones.Length);
        for (int n = 1; n <= 2; n++)
        {
            DroneController drone = drones.Single(d => d.transform.position == GameObject.Find("Player" + n).transform.position);
            Assert.Same(drone.skins[n - 1], drone.anchorCenter.transform.Find("DroneSprite").GetComponent<SpriteRenderer>().sprite);
        }
        Assert.False(Find("GameText"));
        Assert.True(Shows("PlayersRemaining: Drones remaining: 2"));
        Assert.True(Shows("ZoneClosing: Phase 1: Gather humans"));
        Assert.Contains("size 200", Look(viewer));
    }

    [Fact]
    public void LeavingShowsTheLostPlayerRemovesItsDroneAndTheHostsLeavingEndsTheClients()
    {
        Host();
        Process other = Connect();
        other.StandardInput.Close();
        Assert.True(Until(() => Shows("NetworkText: Player 2 Connection Lost!\nTotal Players: 1")));
        Connect();
        Process last = Connect();
        Do("press Return", "wait 0.5");
        Assert.True(Shows("Drones remaining: 3"));
        Tell(last, "press Escape", "click MenuButton");
        Assert.True(Until(() => Shows("Drones remaining: 2")));
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<DroneController>().Length);
        Process staying = others[1];
        Do("press Escape", "click MenuButton", "wait 0.5");
        Assert.Contains("[HostButton]", Look(staying));
    }

    public override void Dispose()
    {
        foreach (Process other in others)
        {
            if (!other.HasExited) other.Kill();
            other.WaitForExit();
        }
        base.Dispose();
    }
}
