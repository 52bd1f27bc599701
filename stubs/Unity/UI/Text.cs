// Stand-in for UnityEngine.UI's legacy Text: a data holder.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        public string text = "";
        public bool supportRichText = true;
    }
}
