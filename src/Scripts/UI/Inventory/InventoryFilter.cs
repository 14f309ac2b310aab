/*
 * Plain data holders for the inventory filter panel. InventoryFilterData pairs a group descriptor
 * with the units listed under it. A group whose name is empty has its label built by the filter
 * element from its type and id. InventoryFilterFound records a group id with its filter type and a
 * list of filter ids.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class InventoryFilterData
{
    public InventoryFilterDataGroup group;
    public List<InventoryUnit> items;

    public InventoryFilterData()
    {
        group = new InventoryFilterDataGroup();
        items = new List<InventoryUnit>();
    }
    public InventoryFilterData(Guid id)
    {
        group = new InventoryFilterDataGroup(id);
        items = new List<InventoryUnit>();
    }
}

public class InventoryFilterDataGroup
{
    public string name;
    public InventoryFilterGroupType groupType;
    public Guid id;

    public InventoryFilterDataGroup()
    {
        // The empty name is what makes GroupName build a localized label instead of using this
        // field.
        name = "";
        id = Guid.Empty;
    }
    public InventoryFilterDataGroup(Guid Id_)
    {
        name = "";
        id = Id_;
    }
}

public class InventoryFilterFound
{
    public Guid groupID;
    public Inventory.FilterType filterType;
    public List<Inventory.FilterId> filterIds;

    public InventoryFilterFound(Guid groupID_, Inventory.FilterType filterType_)
    {
        groupID = groupID_;
        filterType = filterType_;
    }
}
