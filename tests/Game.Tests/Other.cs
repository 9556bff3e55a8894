/*
 * Runs example.dll from the test output folder as a separate dotnet process, writes commands to
 * its standard input and collects its standard output into one growing text. Output arrives on a
 * background thread, so every read and write of that text takes the same lock. Each instance stays
 * in a static list until it is disposed, so EndAll can stop the processes that a failed test left
 * running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

// Another program on this machine: the start (example/) run as a child process and fed commands.
public sealed class Other : IDisposable
{
    static readonly List<Other> started = new List<Other>();
    readonly Process process;
    readonly StringBuilder shown = new StringBuilder();

    // Ends the programs that a test left running, as when its setup failed.
    public static void EndAll()
    {
        // Iterates over a copy because Dispose removes the instance from started.
        foreach (Other other in started.ToList()) other.Dispose();
    }

    public Other()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (shown) shown.Append(e.Data).Append('\n'); };
        process.BeginOutputReadLine();
        started.Add(this);
    }

    public string Screen { get { lock (shown) return shown.ToString(); } }
    /// <summary>
    /// One more than the number of "--- look" markers printed so far, so it grows by one with each
    /// look.
    /// </summary>
    public int Looks => Screen.Split("--- look").Length;
    public string LastLook => Screen.Split("--- look").Last();
    public bool HasExited => process.HasExited;

    public void Tell(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
    }

    /// <summary>
    /// Closing standard input ends the stream of commands without killing the process.
    /// </summary>
    public void Quit() => process.StandardInput.Close();

    public void Dispose()
    {
        // Kills the process only if it is still running, then waits, so the process is gone before
        // the instance leaves the list.
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        started.Remove(this);
    }
}
