/*
 * Keeps a small popup over a worker in the world, following the "Popup" bone of the worker's Spine
 * skeleton. It shows the worker's localized name, a title from the profession and its skill level,
 * and a line describing what the worker is currently doing. Show finds the skeleton and bone on
 * the target object, which UpdatePosition needs, so it must run before any position update.
 * UpdateContents refreshes the text from the worker's ECS components.
 */
using System;
using static Database;
using Spine.Unity;
using TMPro;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

public class SmallWorkerPanel : EntityUIPanel
{
    public TextMeshProUGUI workerName;
    public TextMeshProUGUI workerTitle;
    public TextMeshProUGUI task;
    public Vector3 offset;

    private SkeletonAnimation _animation;
    private Spine.Bone _rootBone;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);
        _animation = targetObject.GetComponent<SkeletonAnimation>();
        _rootBone = _animation.Skeleton.FindBone("Popup");
        task.text = Localize.GetText("Worker/Idle");
    }

    public override void UpdatePosition()
    {
        // The bone's world position plus the offset is projected through the main camera to screen
        // space, then into the parent rect's local space; the null camera in the second call
        // treats the canvas as a screen-space overlay.
        Vector3 pos = _rootBone.GetWorldPosition(_animation.transform) + offset;
        RectTransform t = (RectTransform) transform;
        Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(Camera.main, pos);
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform) transform.parent, screenPos, null, out var localPos);
        t.anchoredPosition = localPos;
    }

    public override void UpdateContents(EntityManager manager)
    {
        UpdateText();
    }

    private void UpdateText()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var state = manager.GetComponentData<NPC.State>(Entity);
        var worker = manager.GetComponentData<Worker.State>(Entity);
        workerName.text = Worker.GetLocalizedName(state.Name.ToString());
        var skillBuffer = manager.GetBuffer<Worker.Skill>(Entity);
        // The title uses the skill level of the worker's own profession, found by indexing the
        // skill buffer with the profession value.
        workerTitle.text = Worker.GetWorkerTitle(worker.Profession, skillBuffer[(int) worker.Profession].Value);
        // Resting takes precedence over idle, which takes precedence over a current task; when the
        // task is of none of the three handled kinds, the text keeps its previous value.
        if (manager.HasComponent<Worker.Resting>(Entity))
            task.text = Localize.GetText("Worker/Resting");
        else if (manager.HasComponent<NPC.Idle>(Entity))
            task.text = Localize.GetText("Worker/Idle");
        else if (manager.HasComponent<NPC.CurrentTask>(Entity))
        {
            var current = manager.GetComponentData<NPC.CurrentTask>(Entity);
            // The local name task shadows the text field, hence this.task below.
            var task = current.Task;
            if (manager.HasComponent<WorkerTaskOperate>(task))
            {
                var operateTask = manager.GetComponentData<WorkerTaskOperate>(task);
                this.task.text = operateTask.GetDescription();
            } 
            else if (manager.HasComponent<WorkerTaskConstruct>(task))
            {
                var constructTask = manager.GetComponentData<WorkerTaskConstruct>(task);
                this.task.text = constructTask.GetDescription();
            }
            else if (manager.HasComponent<NPCTaskDeliver>(task))
            {
                var deliverTask = manager.GetComponentData<NPCTaskDeliver>(task);
                this.task.text = deliverTask.GetDescription();
            }
        }
    }
}
