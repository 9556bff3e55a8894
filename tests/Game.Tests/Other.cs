using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

// Another program on this machine: the start (example/) run as a child process and fed commands.
public sealed class Other : IDisposable
{
    readonly Process process;
    readonly StringBuilder shown = new StringBuilder();

    public Other()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (shown) shown.Append(e.Data).Append('\n'); };
        process.BeginOutputReadLine();
    }

    public string Screen { get { lock (shown) return shown.ToString(); } }
    public int Looks => Screen.Split("--- look").Length;
    public string LastLook => Screen.Split("--- look").Last();
    public bool HasExited => process.HasExited;

    public void Tell(params string[] commands)
    {
        foreach (string command in commands) process.StandardInput.WriteLine(command);
    }

    public void Quit() => process.StandardInput.Close();

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
    }
}
