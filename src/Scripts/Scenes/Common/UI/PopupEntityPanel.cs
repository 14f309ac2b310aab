/*
 * Positions an entity panel over its entity's world position and sets UIManager.BlockEntityPanels
 * while the panel is shown.
 */
using Unity.Entities;
using UnityEngine.UI;
using TMPro;
using Unity.Transforms;
using UnityEngine;

public class PopupEntityPanel : EntityUIPanel
{
    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);
        // Hide clears the flag again, so each Show needs a matching Hide.
        GameManager.UIManager.BlockEntityPanels = true;
    }



    public override void Hide()
    {
        base.Hide();
        GameManager.UIManager.BlockEntityPanels = false;
    }

    public override void UpdatePosition()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var translation = manager.GetComponentData<Translation>(Entity).Value;
        // Drops the translation's z to 0 and adds WorldOffset before converting to an anchored
        // position.
        var worldPos = new Vector3(translation.x, translation.y, 0) + (Vector3)WorldOffset;

        var rt = ((RectTransform)transform);
        rt.anchoredPosition = UIHelpers.CalculateWorldTooltipPosition(worldPos, rt);
    }

    public override void UpdateContents(EntityManager manager)
    {

    }
}
