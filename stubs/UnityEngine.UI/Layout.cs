// Stand-in for Unity's UnityEngine.UI layout components (layout groups, LayoutElement, ContentSizeFitter, LayoutRebuilder): settings kept as values; a rebuild fits sizes to text's preferred size.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup : UIBehaviour
    {
        [field: SerializeField]
        public RectOffset padding { get; set; } = new RectOffset();
        [field: SerializeField]
        public TextAnchor childAlignment { get; set; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [field: SerializeField]
        public float spacing { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        [field: SerializeField]
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        [field: SerializeField]
        public Vector2 spacing { get; set; }
    }

    public partial class LayoutElement : UIBehaviour
    {
        [field: SerializeField]
        public float minWidth { get; set; } = -1;
        [field: SerializeField]
        public float preferredWidth { get; set; } = -1;
        [field: SerializeField]
        public float preferredHeight { get; set; } = -1;
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        [field: SerializeField]
        public FitMode verticalFit { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>
        /// This rebuild only resizes objects whose ContentSizeFitter has vertical PreferredSize and
        /// that carry a TMP_Text, setting them to the text's preferred height. Unlike Unity's
        /// rebuild, layout groups, LayoutElement values and MinSize fitting change nothing here.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
                return;
            foreach (var fitter in layoutRoot.GetComponentsInChildren<ContentSizeFitter>())
            {
                if (fitter.verticalFit != ContentSizeFitter.FitMode.PreferredSize || !(fitter.transform is RectTransform rect))
                    continue;
                var text = fitter.GetComponent<TMPro.TMP_Text>();
                if (text != null)
                    rect.sizeDelta = new Vector2(rect.sizeDelta.x, text.GetPreferredValues().y);
            }
        }
    }
}
