// Stand-in for Unity's TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TextMeshPro) (see README): text
// components hold their text and color and draw nothing.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>World-space text (no canvas).</summary>
    public class TextMeshPro : TMP_Text
    {
    }
}
