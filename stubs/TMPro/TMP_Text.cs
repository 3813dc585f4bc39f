// Stand-in for TextMeshPro's TMP_Text (no text is drawn): the label text a HUD tab holds.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }
}
