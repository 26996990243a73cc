// Stand-in for the Unity engine's immediate-mode GUI, its UI components (UnityEngine.UI, UnityEngine.Events)
// and TextMesh Pro: the engine cannot be had here, and nothing is drawn. GUI.DrawTexture and GUI.Label
// append what they would draw to GUI.drawn, which a host can print and clear; the components keep their
// values, and a button's onClick calls its listeners.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        /// <summary>One thing GUI would have drawn: a texture or a text in a rect, with the colour at that moment.</summary>
        public struct Drawn
        {
            public Rect rect; public Texture texture; public string text; public Color color;
            public override string ToString() => (text != null ? "label \"" + text + "\"" : "texture " + (texture ? texture.name : "null")) + " at (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") color " + color;
        }
        /// <summary>What was drawn since the host last cleared it.</summary>
        public static readonly List<Drawn> drawn = new List<Drawn>();
        public static Color color { get; set; } = Color.white;
        static GUISkin skin_;
        public static GUISkin skin => skin_ ? skin_ : skin_ = ScriptableObject.CreateInstance<GUISkin>();
        public static void DrawTexture(Rect position, Texture image) => drawn.Add(new Drawn { rect = position, texture = image, color = color });
        public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(new Drawn { rect = position, text = text, color = color });
    }
}

namespace UnityEngine.Events
{
    [Serializable]
    public class UnityEvent
    {
        /// <summary>Nothing adds a listener, so a click calls nothing.</summary>
        public void Invoke() { }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }
}
