// Stand-in for UnityEngine's immediate-mode GUI and Screen, RectTransform and Canvas, UnityEngine.UI (Graphic,
// RawImage, HorizontalLayoutGroup) and TextMeshPro's TMP_Text: plain code written for this project that lets the
// plug-in run outside Unity; it is not Unity. GUI.Label records the texts drawn this frame in StandInEngine.GuiLabels.
namespace UnityEngine
{
    public class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static void Label(Rect position, string text) => StandInEngine.GuiLabels.Add(text ?? "");
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class RectTransform : Transform
    {
        internal RectTransform() { }
    }

    public class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class RawImage : Graphic { }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
        public float spacing { get; set; }
    }
}

namespace TMPro
{
    /// <summary>A text element; the plug-in finds it by name and reads and writes its text.</summary>
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
