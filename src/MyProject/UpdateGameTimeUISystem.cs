/*
 * Pushes the GameTime singleton to the time panel on each UI update once GameInitialized exists.
 * It does nothing until other code assigns timePanel.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(UIUpdateGroup))]
public partial class UpdateGameTimeUISystem : SystemBase
{
    public TimePanel timePanel;
    private EntityQuery _entityQuery; 

    protected override void OnCreate()
    {
        timePanel = null;
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        if (timePanel == null)
            return;

        timePanel.UpdatePanel(GetSingleton<GameTime>());
    }
}
