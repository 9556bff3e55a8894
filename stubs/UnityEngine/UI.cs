// Stand-in for the game engine's UI: a Text prints each change on an active object; a Button runs onClick.
using System;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        string value = "";
        public string text
        {
            get => value;
            set
            {
                if (this.value == value) return;
                this.value = value ?? "";
                if (gameObject != null && gameObject.activeInHierarchy) Engine.Print(gameObject.name + ": " + this.value);
            }
        }
    }

    public class Button : Component
    {
        public Action onClick;
    }
}
