// Stand-in for Unity UI's Image (borrowed by the Dialogue System stand-in until the UI stand-ins hold it): holds its sprite; nothing is drawn.
namespace UnityEngine.UI
{
    public partial class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}
