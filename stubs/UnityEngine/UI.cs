// Stand-in for the Unity engine's UI and TextMeshPro (not the real ones): UI components keep
// their values so the host can print what the screen would show; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Only Simple and Sliced exist in this stub. Unity's Image.Type also has Tiled and Filled.
        /// </summary>
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public struct Navigation
    {
        /// <summary>
        /// Only these two modes exist here, with Unity's numbers. Unity also has None, Horizontal
        /// and Vertical.
        /// </summary>
        public enum Mode { Automatic = 3, Explicit = 4 }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown;
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_FontAsset : Object
    {
        public Material material;
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true, richText = true, enableAutoSizing;
        public float fontSizeMin, fontSizeMax, lineSpacing;
        private Material sharedMaterial;

        // The font's own material until another is set.
        public Material fontSharedMaterial
        {
            get { return sharedMaterial != null ? sharedMaterial : font != null ? font.material : null; }
            set { sharedMaterial = value; }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
