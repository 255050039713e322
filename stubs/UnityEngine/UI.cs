// Stand-in for UnityEngine.UI, the engine's UI widgets (not served): the fields the code reads and writes.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }

    public class Text : Graphic
    {
        public string text;
        public int fontSize = 14;
        /// <summary>Width the text wants: half the font size per character in this stand-in.</summary>
        public float preferredWidth => (text?.Length ?? 0) * fontSize * 0.5f;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public float fillAmount;
    }

    public class Button : MonoBehaviour { }
}
