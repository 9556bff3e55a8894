// Stand-in for the game engine's time, input, camera, logging, assets, sprites, animator and audio.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None, Return, Escape, Space, Alpha1, Alpha2, A, D, M, P, S, V, W, F1, Mouse0, Mouse1 }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// Fixed at Unity's default of 0.02 and read-only here, where Unity lets the step be
        /// changed.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static int scroll;
        public static Vector3 mousePosition { get; private set; } = new Vector3(640, 360, 0);

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(button == 0 ? KeyCode.Mouse0 : KeyCode.Mouse1);
        /// <summary>
        /// Every axis except the scroll wheel reads 0 here, while Unity reads axes such as
        /// Horizontal and Mouse X from input.
        /// </summary>
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? Math.Sign(scroll) * 0.1f : 0f;

        // Host side: the start and the tests press keys, move the pointer and turn the wheel.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && held.Add(key)) down.Add(key);
            if (!pressed && held.Remove(key)) up.Add(key);
        }
        public static void SetMouse(float x, float y) => mousePosition = new Vector3(x, y, 0);
        public static void Scroll(int notches) => scroll += notches;
        internal static void EndFrame() { down.Clear(); up.Clear(); }
        internal static void Clear() { held.Clear(); EndFrame(); scroll = 0; mousePosition = new Vector3(640, 360, 0); }
    }

    public static class Debug
    {
        public static void Log(object message) => Engine.Print(message?.ToString());
        public static void LogError(object message) => Engine.Print("Error: " + message);
        /// <summary>
        /// These draw nothing, while Unity draws the lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }

    public static class Application
    {
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Engine.resources.TryGetValue(path, out Object o) ? o as T : null;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5;
        public static Camera main => GameObject.FindGameObjectsWithTag("MainCamera").Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);

        // An orthographic camera over a 1280x720 screen: the screen's height spans twice the size.
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unitsPerPixel = orthographicSize / 360f;
            Vector3 p = transform.position;
            return new Vector3(p.x + (position.x - 640) * unitsPerPixel, p.y + (position.y - 360) * unitsPerPixel, p.z + position.z);
        }
    }

    // A blank placeholder: the art is not part of the scripts.
    public class Sprite : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Animator : Behaviour
    {
        public List<string> triggers = new List<string>();
        public void SetTrigger(string name) => triggers.Add(name);
    }

    public class AudioSource : Behaviour
    {
        public bool mute;
        public bool playing { get; private set; }
        public void Play() => playing = true;
    }
}
