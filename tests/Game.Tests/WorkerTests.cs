using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class WorkerTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
    static GameState State => GameManager.Instance.GetGameState();

    static Entity[] Workers() =>
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery.ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();

    // The ledger's workers page on its hire tab, as its button opens it; the first worker offered.
    static LedgerWorkersListElement HireElement()
    {
        StartedGame.Frames(10);
        GameManager.UIManager.ledgerPanel.ShowHireWorkers();
        StartedGame.Frames(2);
        return Object.FindObjectsOfType<LedgerWorkersListElement>().First(e => e.CurrentWorker != null && e.hirePanel.activeSelf);
    }

    [Fact]
    public void AHiredWorkerIsMadeWithItsOfferAndAllowedEverywhere()
    {
        StartedGame.NewGame();
        Lua.Run("AddTycoonPoints(50)");
        var element = HireElement();
        var stats = element.CurrentWorker;
        element.OnHireWorker();
        var (credits, points) = (State.Credits, State.TycoonPoints);
        Assert.Equal($"Hire {stats.name}?", GameManager.UIManager.confirmDialog.Title);
        GameManager.UIManager.confirmDialog.OnConfirmButton();

        Assert.Equal(credits - Mathf.RoundToInt(stats.values.wage), State.Credits);
        Assert.Equal(points - stats.values.tycoonPoints, State.TycoonPoints, 3);
        var worker = Assert.Single(Workers());
        Assert.Equal(stats.name, Manager.GetComponentData<NPC.State>(worker).Name.ToString());
        Assert.Equal(stats.skinName, Manager.GetComponentData<AnimationSkin>(worker).DefaultSkinName.ToString());
        Assert.Equal(Mathf.RoundToInt(stats.values.wage), Manager.GetComponentData<Worker.State>(worker).Wage);
        Assert.Equal(stats.skills.Select(s => s.value), Manager.GetBuffer<Worker.Skill>(worker).AsNativeArray().Select(s => s.Value));
        Assert.Equal(stats.traits, Manager.GetBuffer<WorkerTraitEntry>(worker).AsNativeArray().Select(t => t.Type));

        StartedGame.Frames(300);
        Assert.True(Manager.HasComponent<WorkerAssignments.Initialized>(worker)); // allowed in every room there is

        Lua.Run("AddWorker(\"Bob\")");
        StartedGame.Frames(10);
        Assert.Equal(2, Workers().Length);
        Assert.Contains(Workers(), w => Manager.GetComponentData<NPC.State>(w).Name.ToString() == "Bob");
    }
}
