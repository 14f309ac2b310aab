/*
 * BovineLabs event system updated in EarlySimulationGroup, adding no behaviour beyond its base.
 */
using BovineLabs.Event.Systems;
using Unity.Entities;

[UpdateInGroup(typeof(EarlySimulationGroup))]
public class SimulationEventSystem : EventSystemBase
{
    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();
    }
}
