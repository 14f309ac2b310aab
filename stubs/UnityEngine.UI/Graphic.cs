// Stand-in for Unity's UnityEngine.UI.Graphic, MaskableGraphic and Image: colour, sprite and fill kept as values; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        Material _material;

        [field: SerializeField]
        public virtual Color color { get; set; } = Color.white;
        [field: SerializeField]
        public virtual bool raycastTarget { get; set; } = true;

        /// <summary>
        /// Each graphic gets its own plain material, made once. Unity's Graphic returns its
        /// assigned or default material after any IMaterialModifier components have changed it.
        /// </summary>
        public virtual Material materialForRendering => _material ??= new Material(null) { name = "Default UI Material" };
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        [SerializeField]
        float _fillAmount = 1f;

        [field: SerializeField]
        public Sprite sprite { get; set; }
        [field: SerializeField]
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get => _fillAmount;
            set => _fillAmount = Mathf.Clamp01(value);
        }
    }
}
