// Stand-in for TextMeshPro (TMPro): a UI text that keeps its text. Plain: nothing is drawn.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
