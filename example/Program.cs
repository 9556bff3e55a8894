// The start: builds the scenes, loads "Menu", runs 60 frames a second and reads commands from
// standard input until its end or Application.Quit.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var runner = new Runner(realTime: true);
        runner.Start();
        while (!Engine.QuitRequested)
        {
            if (lines.TryTake(out string line)) runner.Execute(line);
            else if (lines.IsCompleted) break;
            else runner.Frame();
        }
        Engine.Reset();
    }
}
