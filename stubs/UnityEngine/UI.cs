// Stand-in for the engine's uGUI (UnityEngine.UI) and UnityEvent: panels, texts, buttons and
// fields keep their data; a click is the host invoking a button's onClick.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// A button's onClick keeps its listeners in the order added and calls each on Invoke, and an
    /// InputField copies every text it is given into its Text component.
    /// </summary>
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => _calls.Add(a);
        public void Invoke() { foreach (var a in _calls.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock { public Color normalColor; }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic { }

    public sealed class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText = true;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white };
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public sealed class InputField : Selectable
    {
        public enum ContentType { Standard }
        public ContentType contentType;
        string _text = "";
        /// What the field holds, shown by its text component.
        public string text { get => _text; set { _text = value ?? ""; if (textComponent != null) textComponent.text = _text; } }
        public int characterLimit;
        public bool isFocused;
        public Text textComponent;
    }
}
