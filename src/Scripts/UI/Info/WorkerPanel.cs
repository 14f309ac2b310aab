/*
 * Shows a floating info panel for one worker entity. Show caches a polygon collider from the
 * target object. UpdatePosition converts the centre of that collider's bounds from world space to
 * screen space, then to the parent rect's local space. UpdateContents rebuilds the text: the name,
 * the stamina, level and experience lines, one activity line picked by which components the worker
 * has, and then every item in each of the worker's inventories. Show must run before
 * UpdatePosition, because the collider is only assigned in Show.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using System.Text;
using TMPro;

public class WorkerPanel : EntityUIPanel
{
    public TextMeshProUGUI text;

    PolygonCollider2D _collider;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);

        // GetComponentInChildren also searches targetObject itself. UpdatePosition reads this
        // collider every time it runs.
        _collider = targetObject.GetComponentInChildren<PolygonCollider2D>();
    }

    public override void UpdatePosition()
    {
        Bounds bounds = _collider.bounds;
        // z is forced to 0 so the point sits on the 2D plane whatever the collider's depth.
        Vector3 worldPosition = new Vector3(bounds.center.x, bounds.center.y, 0);

        RectTransform rectTransform = (RectTransform)transform;
        Vector2 screenPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, worldPosition);

        // The null camera argument makes the parent rect be treated as a screen-space overlay when
        // the screen point is mapped into its local space.
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, screenPosition, null, out Vector2 localPos);

        rectTransform.anchoredPosition = localPos;
    }

    public override void UpdateContents(EntityManager manager)
    { 
        text.text = BuildWorkerText();
    }

    private string BuildWorkerText()
    {
        StringBuilder builder = new StringBuilder();

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        NPC.State state = manager.GetComponentData<NPC.State>(Entity);
        NPC.Stamina stamina = manager.GetComponentData<NPC.Stamina>(Entity);
        Worker.State workerState = manager.GetComponentData<Worker.State>(Entity);

        string workerName = GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(Entity);

        builder.Append(workerName + ":\n");

        string staminaText = Localize.GetText("Worker/Stamina");
        string colon = Localize.GetColon();
        // Current stamina is floored and the maximum is truncated by the cast. For example, 7.9 of
        // 10.0 shows as "7/10".
        int staminaLine = Mathf.FloorToInt(stamina.CurrentStamina);
        builder.Append(string.Format("{0}{1} {2}/{3}\n", staminaText, colon, staminaLine, (int)stamina.MaxStamina));
        builder.Append(string.Format("{0} {1}\n", Localize.GetText("Worker/Level"), workerState.Level));
        builder.Append(string.Format("{0} {1}\n", Localize.GetText("Worker/Experience"), workerState.Experience));

        // Only one activity line is written. Resting takes priority over Idle, and Idle over a
        // current task. Each branch ends with a blank line that separates it from the inventory
        // list.
        if (manager.HasComponent<Worker.Resting>(Entity))
        {
            builder.Append(Localize.GetText("Worker/Resting"));
            builder.Append("\n\n");
        }
        else if (manager.HasComponent<NPC.Idle>(Entity))
        {
            builder.Append(Localize.GetText("Worker/Idle"));
            builder.Append("\n\n");
        }
        else if (manager.HasComponent<NPC.CurrentTask>(Entity))
        {
            Entity taskEntity = manager.GetComponentData<NPC.CurrentTask>(Entity).Task;

            // A task entity with none of these three task components gets no description, only the
            // trailing blank line.
            if(manager.HasComponent<WorkerTaskOperate>(taskEntity))
            {
                WorkerTaskOperate task = manager.GetComponentData<WorkerTaskOperate>(taskEntity);
                builder.Append(task.GetDescription());
            }
            else if(manager.HasComponent<WorkerTaskConstruct>(taskEntity))
            {
                WorkerTaskConstruct task = manager.GetComponentData<WorkerTaskConstruct>(taskEntity);
                builder.Append(task.GetDescription());
            }
            else if (manager.HasComponent<NPCTaskDeliver>(taskEntity))
            {
                NPCTaskDeliver task = manager.GetComponentData<NPCTaskDeliver>(taskEntity);
                builder.Append(task.GetDescription());
            }

            builder.Append("\n\n");
        }

        BuildInventoryText(manager, builder);

        // Trailing newlines are trimmed so the text ends on its last content line, whether that is
        // an item, a separator-free inventory end or the blank line after the activity.
        return builder.ToString().TrimEnd('\n');
    }

    private void BuildInventoryText(EntityManager manager, StringBuilder builder)
    {
        // Each entry points to a separate entity that holds its own InventoryUnit buffer.
        DynamicBuffer<Inventory.InventoryEntities> inventories = manager.GetBuffer<Inventory.InventoryEntities>(Entity);

        for (int i = 0; i < inventories.Length; i++)
        {
            DynamicBuffer<InventoryUnit> inventory = manager.GetBuffer<InventoryUnit>(inventories[i].Value);

            foreach (InventoryUnit unit in inventory)
            {
                builder.Append(string.Format("{0} {1}\n", unit.StackCount, unit.GetDescription(true)));
            }

            // Separators go only between inventories. Three inventories produce two "-------"
            // lines and none after the last one.
            if (i < inventories.Length - 1)
            {
                builder.Append("-------\n");
            }
        }
    }
}
