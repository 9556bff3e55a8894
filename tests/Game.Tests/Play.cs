/*
 * Base class for the tests of a single program. The constructor stops leftover child processes,
 * resets the engine, sends its output into screen and starts a Runner; Dispose undoes this and
 * ends the joined programs. Tests drive the program with Do commands, wait with Until, and use
 * Join or Connect to start another program that reaches this host. Engine's state and output are
 * static, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the program as example/ does: scenes built, "Menu" loaded, output captured.
public class Play : IDisposable
{
    protected readonly StringWriter screen = new StringWriter();
    protected readonly Runner runner;
    protected readonly List<Other> others = new List<Other>();

    public Play(bool realTime = false)
    {
        Other.EndAll();
        Engine.Reset();
        Engine.Out = screen;
        // The pause flag is static and would otherwise carry over from an earlier test.
        PauseMenu.m_GameIsPaused = false;
        runner = new Runner(realTime);
        runner.Start();
    }

    public void Do(params string[] commands)
    {
        foreach (string command in commands) runner.Execute(command);
    }

    public bool Shows(string line) => screen.ToString().Contains(line);
    protected static GameObject Find(string name) => GameObject.Find(name);

    // Runs this program's frames until the condition holds; false after the time limit.
    public bool Until(Func<bool> condition, float seconds = 10)
    {
        // Checks the condition before each frame, so it returns true at once, without running a
        // frame, if the condition already holds. The limit is wall-clock time, not game time.
        for (var clock = Stopwatch.StartNew(); !condition(); runner.Frame())
            if (clock.Elapsed.TotalSeconds > seconds) return false;
        return true;
    }

    // What the other program's next `look` prints.
    protected string Look(Other other)
    {
        // Counting looks before sending the command means only a look printed after this call can
        // end the wait. The last look must also contain a "---" line of its own.
        int looks = other.Looks;
        other.Tell("look");
        Assert.True(Until(() => other.Looks > looks && other.LastLook.Contains("\n---\n")));
        return other.LastLook;
    }

    protected Other Join()
    {
        var other = new Other();
        others.Add(other);
        other.Tell("click JoinButton");
        Assert.True(Until(() => other.Screen.Contains("IpAddress: 127.0.0.1")), "Join found nothing:\n" + other.Screen + "\nhost:\n" + screen);
        return other;
    }

    protected Other Connect()
    {
        Other other = Join();
        other.Tell("click ConnectButton");
        // Expects one player for each joined program still running, plus the host.
        Assert.True(Until(() => Shows("Players: " + (others.Count(o => !o.HasExited) + 1) + " | Viewers: 0")), "Connect failed:\n" + other.Screen + "\nhost:\n" + screen);
        return other;
    }

    public virtual void Dispose()
    {
        foreach (Other other in others) other.Dispose();
        Engine.Reset();
        Engine.Out = Console.Out;
    }
}
