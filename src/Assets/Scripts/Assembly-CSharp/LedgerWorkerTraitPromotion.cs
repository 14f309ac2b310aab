/*
 * Selectable trait icon for the promotion panel. Hovering shows the hover sprite and the owner's
 * tooltip, and a click hands the element to the owner's TraitSelectionChanged. SelectTrait updates
 * IsSelected and the sprite, so the icon reads active when selected and normal otherwise.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LedgerWorkerTraitPromotion : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image icon;

    private WorkerPromotionPanel _owner;
    private WorkerTrait _trait;

    public bool IsSelected = false;

    public void Initialize(WorkerPromotionPanel owner_, WorkerTrait trait_)
    {
        this._owner = owner_;
        this._trait = trait_;
        this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(this._trait, false, TraitIconState.Normal);
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(_trait, false, TraitIconState.Hover);

        if (this._owner != null)
            this._owner.ShowHoverTrait(this._trait, this.transform.position);
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        // Leaving restores the sprite for the current selection state rather than always normal.
        this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(_trait, false, IsSelected ? TraitIconState.Active : TraitIconState.Normal);

        if(this._owner != null)
            this._owner.HideHoverTrait();
    }

    public void OnClick()
    {
        if(this._owner != null)
            this._owner.TraitSelectionChanged(this);
    }

    /// <summary>
    /// true toggles the selection, so a second call with true deselects; false always clears it.
    /// </summary>
    public void SelectTrait(bool selected)
    {
        if (selected)
        {
            if (IsSelected)
            {
                IsSelected = false;
            }
            else
            {
                IsSelected = true;
            }
        }
        else
        {
            IsSelected = false;
        }

        this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(_trait, false, IsSelected ? TraitIconState.Active : TraitIconState.Normal);
    }

    public WorkerTrait GetTrait()
    {
        return _trait;
    }
}
