/*
 * Shows a panel listing the non-dismissed workers whose primary skill reaches a minimum level,
 * sorted by that skill. Each row toggles whether that worker is allowed on one piece of equipment
 * through the WorkerAssignments system. Show stores the equipment, skill, level and callback,
 * takes over the Esc key, allocates a persistent native list of workers and builds the rows. Hide
 * releases the Esc override and disposes that list. Row buttons capture their position, so
 * _workers and _elements must stay aligned entry by entry. Cancel and accept both hide the panel
 * and then run the stored callback.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class AssignWorkerPanel : MonoBehaviour, IHideable
{
    public GameObject elementPrefab;
    public Transform layout;
    
    /// <summary>
    /// Rows in the same order as _workers; OnListButton uses one index for both lists.
    /// </summary>
    private List<LedgerWorkersListElement> _elements = new List<LedgerWorkersListElement>();

    private Entity _equipment;
    private Worker.SkillType _primarySkill;
    private int _minimumLevel;
    /// <summary>
    /// Allocated with the persistent allocator in Show and disposed in Hide, so it exists only
    /// while the panel is visible.
    /// </summary>
    private NativeList<Entity> _workers;
    private System.Action _callback;
    
    
    public bool IsVisible { get; private set; }

    public void Show(Entity equipment, Worker.SkillType primarySkill, int minimumLevel, System.Action callback)
    {
        // Ignores repeat calls and calls made while the fader is still animating, so the
        // persistent worker list is not allocated a second time.
        if (IsVisible || GetComponent<PanelFader>().IsFading)
            return;

        IsVisible = true;

        _equipment = equipment;
        _primarySkill = primarySkill;
        _minimumLevel = minimumLevel;
        _callback = callback;
        
        GetComponent<PanelFader>().Show(true);
        
        // While open, Esc is overridden and the pause-menu action is routed to Hide instead; Hide
        // removes this handler again.
        GameManager.Input.OverrideEsc(true);
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnPauseKey;
        
        AudioManager.PlayAudio("ui_menu_option_open", gameObject);

        _workers = new NativeList<Entity>(Allocator.Persistent);
        BuildWorkerList();
    }

    private void OnPauseKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }

    public void Hide()
    {
        if (!IsVisible)
            return;

        foreach (var element in _elements)
            element.Clear();
        
        GameManager.Input.OverrideEsc(false);
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnPauseKey;
        
        IsVisible = false;

        _workers.Dispose();
        
        AudioManager.PlayAudio("ui_menu_option_close", gameObject);
        GetComponent<PanelFader>().Show(false);
    }

    private void BuildWorkerList()
    {
        // Rows from the previous opening are destroyed before the list is rebuilt.
        foreach (var element in _elements)
        {
            Destroy(element.gameObject);
        }

        _elements.Clear();

        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var query = new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Worker.State>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<Worker.Dismissed>()
            }
        };

        _workers.Clear();

        var workerQuery = em.CreateEntityQuery(query);
        NativeArray<Entity> workers = workerQuery.ToEntityArray(Allocator.TempJob);
        foreach (Entity worker in workers)
        {
            // With a minimum level of zero the skill filter is skipped and only the level test
            // below applies.
            if (_minimumLevel > 0)
            {
                // filter workers who don't have the primary skill
                var filter = em.GetComponentData<WorkerAssignments.SkillFilter>(worker);
                if (!filter.HasSkill(_primarySkill))
                    continue;
            }
            // filter workers below minimum level
            var skillBuffer = em.GetBuffer<Worker.Skill>(worker);
            // The skill buffer is indexed by the integer value of the skill type, so it needs one
            // entry per skill in enum order.
            if (skillBuffer[(int) _primarySkill].Value < _minimumLevel)
                continue;
            _workers.Add(worker);
        }
        
        var comparer = new WorkerComparer()
        {
            manager = em,
            skill = _primarySkill
        };
        // Ascending by the primary skill value, so the lowest-skilled qualifying worker is listed
        // first.
        _workers.Sort(comparer);
        
        // The query and temporary array are only needed for collecting; the sorted result lives on
        // in _workers.
        workerQuery.Dispose();
        workers.Dispose();

        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        
        for (int i = 0; i < _workers.Length; i++)
        {
            LedgerWorkerStats stats = new LedgerWorkerStats(_workers[i]);
            GameObject item = Instantiate(elementPrefab);
            LedgerWorkersListElement element = item.GetComponent<LedgerWorkersListElement>();
            element.Clear();
            element.Initialize(null, stats, WorkerListElementType.assign, gameObject, false);
            item.transform.SetParent(layout, false);

            _elements.Add(element);
            
            // Copies i so each listener captures its own row index rather than the loop variable's
            // final value.
            int index = i;
            // A row starts checked when the worker is already allowed on this equipment.
            element.AssignSelected(workerAssignments.IsAllowed(_workers[i], _equipment));
            element.assignButton.onClick.AddListener(() => OnListButton(index));
        }
    }

    /// <summary>
    /// Orders workers by the value of one skill; a null first entity always compares as smaller.
    /// </summary>
    private struct WorkerComparer : IComparer<Entity>
    {
        public EntityManager manager;
        public Worker.SkillType skill;

        public int Compare(Entity w1, Entity w2)
        {
            if (w1 == Entity.Null)
                return -1;
            
            if (w2 == Entity.Null)
                return 1;
            
            DynamicBuffer<Worker.Skill> b1 = manager.GetBuffer<Worker.Skill>(w1);
            DynamicBuffer<Worker.Skill> b2= manager.GetBuffer<Worker.Skill>(w2);
            Worker.Skill s = b1[(int) skill];
            return s.Value.CompareTo(b2[(int) skill].Value);
        }
    }

    public void OnListButton(int index)
    {
        WorkerAssignments assignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        // Flips the permission: an allowed worker is denied and a denied one allowed, and only
        // that row's check mark is updated, without rebuilding the list.
        if (assignments.IsAllowed(_workers[index], _equipment))
        {
            assignments.Deny(_workers[index], _equipment);
            _elements[index].AssignSelected(false);
        }
        else
        {
            assignments.Allow(_workers[index], _equipment);
            _elements[index].AssignSelected(true);
        }
    }

    public void OnCancelButton()
    {
        Hide();
        // The callback runs after Hide, so the caller sees the panel already closing.
        _callback?.Invoke();
    }

    public void OnAcceptButton()
    {
        Hide();
        AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");
        _callback?.Invoke();
    }

    public void OnHireButton()
    {
        // Closes this panel the same way as cancel, callback included, before opening the hiring
        // view in the ledger.
        OnCancelButton();
        GameManager.UIManager.ledgerPanel.ShowHireWorkers();
    }
}
