/*
 * Base for prefab popup panels. Show activates the panel only once, parents it to the given
 * transform or to the popup canvas, and scales it by the UIScale setting. Hide deactivates it. The
 * owner Entity is updated on every Show, even when the panel is already visible.
 */
using Unity.Entities;
using UnityEngine;

public abstract class MonoPrefabPopupPanel : MonoBehaviour, IHideable
{
    public bool IsVisible { get; private set; }
    public Entity Entity { get; set; }

    public virtual void Show(Entity owner, GameObject targetObject, Transform parent = null)
    {
        if (!IsVisible)
        {
            IsVisible = true;

            gameObject.SetActive(true);

            // The MonoBehavior UI panels are expected to provide and call this class' Show/Hide methods
            if (parent == null)
                parent = GameManager.UIManager.popupCanvas;
            transform.SetParent(parent, false);

            // UIScale is a percentage: a setting of 125 gives a scale of 1.25 on x and y, with z
            // kept at 1.
            float scale = (float)GameManager.Settings.GetValue("Game/UIScale") / 100.0f;
            transform.localScale = new Vector3(scale, scale, 1);
        }

        Entity = owner;
    }

    public virtual void Hide()
    {
        if (IsVisible)
        {
            IsVisible = false;
            gameObject.SetActive(false);
        }
    }
}
