/*
 * Shows a floating label for a delivery bot. The label is placed beside the bot's collider on the
 * side facing the screen centre, and its text describes the bot's current activity from its NPC
 * components.
 */
using static Database;
using Unity.Entities;
using UnityEngine;

public class DeliveryBotPanel : EntityUIPanel
{
    public TMPro.TextMeshProUGUI details;

    /// <summary>
    /// Set in Show from the target's children. UpdatePosition reads it, so Show must come first.
    /// </summary>
    BoxCollider2D _collider;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);
        _collider = targetObject.GetComponentInChildren<BoxCollider2D>();
    }

    public override void UpdatePosition()
    {
        var bounds = _collider.bounds;
        Vector3 position = new Vector3(bounds.center.x, bounds.center.y, 0);
        Vector3 screenPosition = position + new Vector3(0, 0.75f, 0);

        RectTransform rect = (RectTransform)transform;

        // Try to render to the side of the Player on screen, facing towards the center of the screen
        Vector2 viewportPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, screenPosition);
        // A first projection 0.75 above the collider centre picks the screen half. For example, on
        // a 1920-wide screen a projected x of 500 is below 960, so the panel pivots bottom-left
        // and moves 0.8 right. Otherwise it pivots bottom-right and moves 0.8 left.
        if(viewportPosition.x < Screen.width / 2f)
        {
            rect.pivot = Vector2.zero;
            screenPosition = position + new Vector3(0.8f, 0.75f, 0);
        }
        else
        {
            rect.pivot = new Vector2(1, 0);
            screenPosition = position + new Vector3(-0.8f, 0.75f, 0);
        }
        viewportPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, screenPosition);

        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, viewportPosition, null, out Vector2 localPosition);

        rect.anchoredPosition = localPosition;
    }

    public override void UpdateContents(EntityManager manager)
    {
        // An idle bot or a move task both show the idle text. A deliver task shows the task's own
        // description. Anything else shows a blank line.
        if (manager.HasComponent<NPC.Idle>(Entity))
        {
            details.text = Localize.GetText("Worker/Idle");
        }
        else if (manager.HasComponent<NPC.CurrentTask>(Entity))
        {
            var currentTask = manager.GetComponentData<NPC.CurrentTask>(Entity).Task;
            if (manager.HasComponent<NPCTaskDeliver>(currentTask))
            {
                var deliverTask = manager.GetComponentData<NPCTaskDeliver>(currentTask);
                details.text = deliverTask.GetDescription();

            }
            else if (manager.HasComponent<NPCTaskMove>(currentTask))
            {
                details.text = Localize.GetText("Worker/Idle");
            }
            else
            {
                details.text = "";
            }
        }
        else
        {
            details.text = "";
        }
    }
}
