// Stand-in for Unity UI (UnityEngine.UI): plain holders of what the game sets; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text = string.Empty;
        public Color color = Color.white;
    }

    public class Image : Component
    {
        public Sprite sprite;
        public Color color = Color.white;

        public void SetNativeSize()
        {
        }
    }

    public class InputField : Component
    {
        public string text = string.Empty;
    }
}
