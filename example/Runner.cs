// The engine player's part: runs frames at 60 a second and carries out the input commands.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public class Runner
{
    public const float Step = 1f / 60;
    readonly bool realTime;
    readonly Stopwatch clock = Stopwatch.StartNew();
    long frames;

    public Runner(bool realTime) { this.realTime = realTime; }

    // Builds the scenes and loads "Menu"; its scripts have started when this returns.
    public void Start()
    {
        Scenes.Register();
        Engine.LoadScene("Menu");
        Frame();
        Frame();
    }

    public void Frame()
    {
        Engine.Frame(Step);
        frames++;
        int ahead = (int)(frames * Step * 1000 - clock.ElapsedMilliseconds);
        if (realTime && ahead > 0) Thread.Sleep(ahead);
    }

    public void Wait(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Step) && !Engine.QuitRequested; i++) Frame();
    }

    public void Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string arg = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "click": Click(arg); break;
            case "down": Input.SetKey(Key(arg), true); break;
            case "up": Input.SetKey(Key(arg), false); break;
            case "press": Input.SetKey(Key(arg), true); Frame(); Input.SetKey(Key(arg), false); break;
            case "mouse": Input.SetMouse(Number(arg), Number(words.Last())); break;
            case "scroll": Input.Scroll((int)Number(arg)); break;
            case "wait": Wait(Number(arg)); break;
            case "look": Look(); break;
            default: Engine.Print("Unknown command: " + line); break;
        }
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name);

    static void Click(string name)
    {
        Button button = Engine.Objects.Where(g => g.name == name).Select(g => g.GetComponent<Button>()).FirstOrDefault(b => b != null);
        if (button == null) { Engine.Print("No button " + name); return; }
        try { button.onClick?.Invoke(); }
        catch (Exception e) { Engine.Print(e.GetType().Name + ": " + e.Message); }
    }

    static string Path(Transform t) => t.parent == null ? t.gameObject.name : Path(t.parent) + "/" + t.gameObject.name;

    public static void Look()
    {
        Engine.Print("--- look: " + Engine.SceneName);
        foreach (GameObject g in Engine.Objects)
        {
            SpriteRenderer sprite = g.GetComponent<SpriteRenderer>();
            if (sprite != null && sprite.enabled) Engine.Print(Path(g.transform) + " at " + g.transform.position + (g.transform.localScale.x != 1 ? " scale " + g.transform.localScale.x : ""));
            Text text = g.GetComponent<Text>();
            if (text != null && text.text != "") Engine.Print(g.name + ": " + text.text);
            if (g.GetComponent<Button>() != null) Engine.Print("[" + g.name + "]");
            if (g.GetComponent<AudioSource>()?.mute == true) Engine.Print(g.name + " muted");
        }
        Camera camera = Camera.main;
        if (camera != null) Engine.Print("Camera at " + camera.transform.position + " size " + camera.orthographicSize);
        Engine.Print("---");
    }
}
