/*
 * Keeps the list of live entity UI panels and updates each one every frame. Panels join through
 * AddPanel. Before a save loads, every panel is hidden and the list emptied. The load hook is
 * installed on the first GameManager initialization and then unsubscribes itself.
 */
using System.Collections.Generic;
using Unity.Entities;

[UpdateInGroup(typeof(UIUpdateGroup))]
public partial class UpdateUIPanelsSystem : SystemBase
{
    private List<EntityUIPanel> _panels;

    public void AddPanel(EntityUIPanel panel)
    {
        _panels.Add(panel);
        panel.NeedsUpdate = true;
    }

    public void RemovePanel(EntityUIPanel panel)
    {
        _panels.Remove(panel);
    }

    public void RemoveAllPanels()
    {
        // Iterates over a copy so the loop is unaffected if Hide changes _panels.
        foreach (EntityUIPanel panel in new List<EntityUIPanel>(_panels))
        {
            panel.Hide();
        }

        _panels.Clear();
    }

    protected override void OnCreate()
    {
        _panels = new List<EntityUIPanel>();
        
        GameManager.Instance.OnInitialized += AddLoadHook;
    }
    protected override void OnUpdate()
    {
        // Iterates backwards so a panel removing itself during its update does not cause the next
        // one to be skipped.
        for (int i = _panels.Count - 1; i >= 0; i--)
        {
            _panels[i].UpdatePanel(EntityManager);
        }
    }

    private void AddLoadHook()
    {
        GameManager.Instance.OnInitialized -= AddLoadHook;
        GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);
    }

    private void OnBeforeLoad(EntityManager manager)
    {
        RemoveAllPanels();
    }
}
