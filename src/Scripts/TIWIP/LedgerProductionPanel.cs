using System.Collections.Generic;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ColorBlock = UnityEngine.UI.ColorBlock;

/// <summary>
/// Holds ledger production records: a ProductionOrder with the index it had in its source list, a
/// machine entity grouping such records, and a single entity-record pair. LedgerProductionElement
/// takes a faction-panel owner and data and handles pointer enter and exit.
/// </summary>
public class LedgerProductionData
{
    public ProductionOrder order;
    public int originalIndex;

    public LedgerProductionData(ProductionOrder order_, int originalIndex_)
    {
        order = order_;
        originalIndex = originalIndex_;
    }
}

public class LedgerProductionMachine
{
    public Entity entity;
    public List<LedgerProductionData> data;

    public LedgerProductionMachine()
    {
        // Entity.Null marks a record list tied to no machine.
        entity = Entity.Null;
        data = new List<LedgerProductionData>();
    }

    public LedgerProductionMachine(Entity entity_)
    {
        entity = entity_;
        data = new List<LedgerProductionData>();
    }

    public LedgerProductionMachine(Entity entity_, List<LedgerProductionData> data_)
    {
        entity = entity_;
        // Stores the given list itself, so later changes through either reference show in both.
        data = data_;
    }
}

public class LedgerProductionInfo
{
    public Entity entity;
    public LedgerProductionData data;
}

public class LedgerProductionElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private LedgerFactionsPanel _owner;

    public void Initialize(LedgerFactionsPanel owner_, LedgerFactionsData data_, bool odd)
    {
    }

    public void Clear()
    {
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
    }

    public void OnPointerExit(PointerEventData eventData)
    {
    }
}
