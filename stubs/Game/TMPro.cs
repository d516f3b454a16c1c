// Stand-in for TextMeshPro's text component, as the game's connect-error label.
namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; }
    }
}
