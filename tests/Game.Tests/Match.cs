using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// A match started from the start: this program hosts, another program joins, Enter starts it.
// After the start the frames run as fast as they can, and the helpers play as a user would.
public class Match : Play
{
    readonly Runner fast = new Runner(realTime: false);
    public readonly DroneController Drone, Rival;

    public Match() : base(realTime: true)
    {
        Do("click HostButton", "wait 0.5");
        Connect();
        Do("press Return");
        DroneController[] drones = UnityEngine.Object.FindObjectsOfType<DroneController>();
        Drone = drones.Single(d => d.hasAuthority);
        Rival = drones.Single(d => !d.hasAuthority);
    }

    public static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();

    public void Run(float seconds)
    {
        for (int i = 0; i < seconds / Runner.Step; i++) fast.Frame();
    }

    public bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float t = 0; !condition(); t += Runner.Step, fast.Frame())
            if (t > seconds) return false;
        return true;
    }

    // Holds the WASD keys that fly the drone along the direction.
    public void Steer(Vector3 direction)
    {
        Vector3 d = direction.magnitude < 0.5f ? Vector3.zero : direction.normalized;
        Input.SetKey(KeyCode.W, d.y > 0.38f);
        Input.SetKey(KeyCode.S, d.y < -0.38f);
        Input.SetKey(KeyCode.D, d.x > 0.38f);
        Input.SetKey(KeyCode.A, d.x < -0.38f);
    }

    // Flies toward a moving target until the condition holds, then lets the keys go.
    public bool Chase(Func<Vector3> target, Func<bool> done, float seconds)
    {
        bool ok = RunUntil(() => { Steer(target() - Drone.transform.position); return done(); }, seconds);
        Steer(Vector3.zero);
        return ok;
    }

    // Moves the pointer onto a world point.
    public static void Aim(Vector3 world)
    {
        Camera camera = Camera.main;
        Vector3 p = (world - camera.transform.position) * (360 / camera.orthographicSize);
        Input.SetMouse(640 + p.x, 360 + p.y);
    }

    public IEnumerable<NPCController> Free => All<NPCController>().Where(n => n.IsFree() && !n.IsDead);
    NPCController Nearest(IEnumerable<NPCController> npcs) => npcs.OrderBy(n => (n.transform.position - Drone.transform.position).magnitude).FirstOrDefault();

    public bool Capture(int count) =>
        Chase(() => Nearest(Free)?.transform.position ?? Drone.transform.position, () => Drone.characters.Count >= count, 60);

    // Flies over the ground guns until a captured NPC holds one.
    public bool Arm()
    {
        Func<bool> armed = () => Drone.characters.Any(c => c.GetComponent<NPCController>().GunLevel() > 0);
        RunUntil(() => All<GroundGun>().Length > 0, 20);
        return Chase(() => All<GroundGun>().OrderBy(g => (g.transform.position - Drone.transform.position).magnitude)
            .Select(g => g.transform.position).DefaultIfEmpty(Drone.transform.position).First(), armed, 60);
    }
}
