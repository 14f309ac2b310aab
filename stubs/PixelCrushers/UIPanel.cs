// Stand-in for Pixel Crushers' UIPanel: a panel that is opened and closed at once (no animation), keeping its state.
using UnityEngine;

namespace PixelCrushers
{
    public class UIPanel : MonoBehaviour
    {
        public enum PanelState
        {
            Uninitialized,
            Opening,
            Open,
            Closing,
            Closed
        }

        public PanelState panelState { get; protected set; } = PanelState.Uninitialized;

        public virtual void Open()
        {
            gameObject.SetActive(true);
            panelState = PanelState.Open;
        }

        public virtual void Close()
        {
            panelState = PanelState.Closed;
            gameObject.SetActive(false);
        }
    }
}

namespace PixelCrushers.Wrappers
{
    // The wrapper the scenes put on panel objects.
    public class UIPanel : PixelCrushers.UIPanel
    {
    }
}
