/*
 * Trait icon in the worker ledger that swaps between active and hover sprites. While the pointer
 * is over it, it asks its owner to show a trait tooltip at its position. Initialize must run
 * before any pointer event.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LedgerWorkerTraitElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image icon;

    private IHoverTraitOwner _owner;
    private WorkerTrait _trait;

    public void Initialize(IHoverTraitOwner owner_, WorkerTrait trait_)
    {
        this._owner = owner_;
        this._trait = trait_;
        this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(this._trait, true, TraitIconState.Active);
    }

    
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (this._owner != null)
        {
            this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(_trait, true, TraitIconState.Hover);
            this._owner.ShowHoverTrait(_trait, this.transform.position);
        }
        
    }
    /// <summary>
    /// The icon resets even without an owner, though entering only changes it when an owner exists.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        this.icon.sprite = GameManager.UIManager.IconRegistry.GetTraitIcon(_trait, true, TraitIconState.Active);
        if (this._owner != null)
            this._owner.HideHoverTrait();
    }

}
