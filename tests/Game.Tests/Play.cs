using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the program as example/ does: scenes built, "Menu" loaded, output captured.
public abstract class Play : IDisposable
{
    protected readonly StringWriter screen = new StringWriter();
    protected readonly Runner runner;

    protected Play(bool realTime = false)
    {
        Engine.Reset();
        Engine.Out = screen;
        PauseMenu.m_GameIsPaused = false;
        runner = new Runner(realTime);
        runner.Start();
    }

    protected void Do(params string[] commands)
    {
        foreach (string command in commands) runner.Execute(command);
    }

    protected bool Shows(string line) => screen.ToString().Contains(line);
    protected static GameObject Find(string name) => GameObject.Find(name);

    public virtual void Dispose()
    {
        Engine.Reset();
        Engine.Out = Console.Out;
    }
}
