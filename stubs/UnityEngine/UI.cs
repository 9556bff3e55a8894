// Stand-in for the game engine's UI: a Text shows on the console; a Button runs onClick.
using System;
using System.Linq;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = "";
        [System.NonSerialized] string shown = "";

        // At the end of each frame the screen shows each active Text whose words changed.
        internal static void Show()
        {
            foreach (Text t in Engine.objects.SelectMany(g => g.components).OfType<Text>().ToList())
            {
                string now = t.gameObject.activeInHierarchy ? t.text ?? "" : "";
                if (now != t.shown) Engine.Print(t.gameObject.name + ": " + now);
                t.shown = now;
            }
        }
    }

    public class Button : Component
    {
        public Action onClick;
    }
}
