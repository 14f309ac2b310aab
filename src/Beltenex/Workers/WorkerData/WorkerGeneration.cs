/*
 * On each hour tick, if the hour matches the configured removal hour, removes a random number of
 * hireable workers through the ledger's workers panel. If the hour matches the generation hour, it
 * adds a random number of them the same way.
 */
using Unity.Entities;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
public class WorkerGeneration : SystemBase {
    protected override void OnCreate() {
        RequireSingletonForUpdate<GameInitialized>();
        RequireSingletonForUpdate<HourTickEvent>();
    }

    protected override void OnUpdate() {
        var time = GetSingleton<HourTickEvent>();
        if (time.Time.Hour == GameManager.Config.workers.workerGeneration.RemoveWorkersHour) {
            // UnityEngine.Random.Range with int arguments excludes its upper bound, so the +1
            // makes the maximum reachable. For example, min 1 and max 3 yields 1, 2 or 3.
            int remove = Random.Range(GameManager.Config.scenario.removeWorkersMin, GameManager.Config.scenario.removeWorkersMax + 1);
            GameManager.UIManager.ledgerPanel.workersPanel.RemoveWorkers(remove);
        }
        if (time.Time.Hour == GameManager.Config.workers.workerGeneration.NewWorkersHour) {
            int create = Random.Range(GameManager.Config.scenario.newWorkersMin, GameManager.Config.scenario.newWorkersMax + 1);
            GameManager.UIManager.ledgerPanel.workersPanel.AddWorkers(create);
        }
    }
}
