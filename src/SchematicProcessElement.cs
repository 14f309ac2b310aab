/*
 * Lets the player cycle through a list of machine entries, showing the selected machine's
 * localized name with its instance id. Each step reports the entry index, option count and chosen
 * entity through OnMachineChanged. Initialize supplies the options and the starting index.
 * InitializeMissing instead shows a warning with an empty list, so SetMachine and the cycle
 * buttons return early. A null entity shows the not-linked label and disables the name button.
 */
using UnityEngine;
using TMPro;
using Unity.Entities;
using System.Collections.Generic;
using Unity.Transforms;
using static Equipment;
using UnityEngine.UI;
using DG.Tweening;
using System;
using System.Collections;
using PixelCrushers.DialogueSystem;



public class SchematicProcessElement : MonoBehaviour
{
    /// <summary>
    /// Passed back as the first argument of OnMachineChanged so the owner knows which schematic
    /// entry changed.
    /// </summary>
    public int SchematicEntryIndex { get; set; }

    public TextMeshProUGUI processName;
    public TextMeshProUGUI machineName;
    public Button machineNameButton;
    public RectTransform nextMachineButton;

    public Action<int, int, Entity> OnMachineChanged;

    private EntityManager _manager;
    private List<ProductionSchematicPanel.MachineEntry> _machines;
    private int _selectedIndex;


    /// <summary>
    /// selectedIndex must be a valid index into machines, because UpdateSelection reads it at once;
    /// the camera is not moved here.
    /// </summary>
    public void Initialize(string process, List<ProductionSchematicPanel.MachineEntry> machines, int selectedIndex)
    {
        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (processName != null)
        {
            processName.text = process;
        }

        _selectedIndex = selectedIndex;
        _machines = machines;
        UpdateSelection(false);
    }

    public void InitializeMissing(string process, Entity missingMachine)
    {
        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;


        _machines = new List<ProductionSchematicPanel.MachineEntry>();
        if (processName != null)
        {
            processName.text = process;
        }

        var prefab = _manager.GetComponentData<EntityPrefab>(missingMachine);
        string machineName = Localize.GetText(prefab.PrefabName.ToString() + "/Name");
        
        this.machineName.text = "<color=#7a2b24>" +  machineName + "</color>      <size=+4><color=#ffffff><sprite name=\"RedWarning\"></color></size>";
        this.machineName.color = StockColors.CharcoalBlack;

        var colors = machineNameButton.colors;
        colors.disabledColor = Color.white;
        machineNameButton.colors = colors;

        // The button is disabled one frame later through the coroutine rather than right away.
        StartCoroutine(RefreshButton());


        machineNameButton.GetComponent<Tooltip>().SetText(Localize.GetText("UI/NoSuitableMachine"), null, TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Moves the selection to the entry holding machineEntity without raising OnMachineChanged or
    /// moving the camera.
    /// </summary>
    public void SetMachine(Entity machineEntity)
    {
        if (_machines.Count == 0)
        {
            return;
        }

        _selectedIndex = _machines.FindIndex(m => m.Entity == machineEntity);
        UpdateSelection(false);
    }

    IEnumerator RefreshButton()
    {
        yield return null;
        machineNameButton.interactable = false;
    }

    /// <summary>
    /// Refreshes the label for the selected entry and, when asked, pans the camera to the machine;
    /// null entries return before the camera step.
    /// </summary>
    public void UpdateSelection(bool moveCamera = true)
    {

        var entity = _machines[_selectedIndex].Entity;
        if (entity == Entity.Null)
        {
            this.machineName.text = Localize.GetText("UI/ProductionSchematic/NotLinked");
            machineNameButton.interactable = false;
            return;
        }

        var prefab = _manager.GetComponentData<EntityPrefab>(entity);
        var id = _manager.GetComponentData<PrefabInstanceId>(entity).Id;
        string machineName = Localize.GetText(prefab.PrefabName.ToString() + "/Name");
        this.machineName.text = machineName + " " + id.ToString();
        machineNameButton.interactable = true;

        if (moveCamera)
        {
            GameManager.UIManager.targetCamera.MoveToEntity(entity, Camera.main.orthographicSize, 0.5f);
        }
    }

    public void OnPreviousMachine()
    {
        if (_machines.Count == 0)
        {
            return;
        }

        AudioManager.PlayAudio("ui_page_turn", gameObject);
        // Wraps backwards: with 3 options, index 0 becomes 2.
        _selectedIndex--;
        if (_selectedIndex < 0)
        {
            _selectedIndex = _machines.Count - 1;
        }

        // The owner is notified before the label and camera are updated.
        OnMachineChanged?.Invoke(SchematicEntryIndex, _machines.Count, _machines[_selectedIndex].Entity);

        UpdateSelection(true);
    }

    public void OnNextMachine()
    {
        if (_machines.Count == 0)
        {
            return;
        }

        AudioManager.PlayAudio("ui_page_turn", gameObject);
        _selectedIndex++;
        // Wraps forwards: with 3 options, index 2 becomes 0.
        if (_selectedIndex >= _machines.Count)
        {
            _selectedIndex = 0;
        }
        
        OnMachineChanged?.Invoke(SchematicEntryIndex, _machines.Count, _machines[_selectedIndex].Entity);

        UpdateSelection(true);
    }

    /// <summary>
    /// Clicking the name re-centres the camera on the selected machine; it does nothing for the
    /// null entry.
    /// </summary>
    public void OnMachineNameClick()
    {
        if (_machines[_selectedIndex].Entity == Entity.Null)
        {
            return;
        }

        AudioManager.PlayAudio("ui_click_option_button_generic", gameObject);
        GameManager.UIManager.targetCamera.MoveToEntity(_machines[_selectedIndex].Entity, Camera.main.orthographicSize, 0.5f);
    }
}
