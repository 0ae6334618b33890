// Stand-in for TextMeshPro (Il2CppTMPro): font asset and UI text holding what is set on them.
using UnityEngine;
using UnityEngine.EventSystems;

namespace Il2CppTMPro;

[System.Flags]
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }

public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, Bottom = 1026 }

public class TMP_FontAsset : Object { }

public class TextMeshProUGUI : UIBehaviour
{
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Color color { get; set; } = Color.white;
    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public bool raycastTarget { get; set; } = true;
    public bool maskable { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
    /// <summary>
    /// Does nothing in this stub; TextMeshPro rebuilds the text mesh at once here.
    /// </summary>
    public void ForceMeshUpdate(bool ignoreActive = false, bool forceTextReparsing = false) { }
}
