// Stand-in for TextMeshPro (plain, for running the plugin outside the game): text components keep their settings, draw nothing.
using System;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, TopRight = 260, Center = 514 }

    [Flags]
    public enum FontStyles { Bold = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    // Only the rect's pivot and size; the object's Transform still places it.
    public class RectTransform : Component
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(20f, 5f);
    }
}
