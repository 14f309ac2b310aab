/*
 * Checks resting in crew quarters. QuartersWithBobResting builds a grotto with one crew bed from
 * Lua, adds a worker with stamina below zero and waits until he is listed in the quarters'
 * RestingWorker buffer. One test follows his stamina rising at the config's recovery rate until he
 * is full and leaves the buffer. The other sends a second exhausted worker to the full quarters
 * and expects the full notification.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class WorkerRestTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

    static NPC.Stamina Stamina(Entity worker) => Manager.GetComponentData<NPC.Stamina>(worker);

    /// <summary>
    /// Finds a worker by NPC name; Single throws when the name matches none or more than one.
    /// </summary>
    internal static Entity Worker(string name) => Manager.CreateEntityQuery(typeof(Worker.State)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
        .Single(w => Manager.GetComponentData<NPC.State>(w).Name.ToString() == name);

    // Crew quarters with one bed, built from Lua, and Bob exhausted on his way to the bed.
    static Entity QuartersWithBobResting()
    {
        StartedGame.NewGame();
        Lua.Run("BuildRoom(\"Grotto\", 6, -1, 12, 6) BuildContent(\"CrewBed\", 7, -1)");
        StartedGame.Frames(10);
        var quarters = Manager.CreateEntityQuery(typeof(CrewQuarters)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray().Single();
        // One bed gives a capacity of 1.
        Assert.Equal(1, Manager.GetComponentData<CrewQuarters>(quarters).Capacity);

        Lua.Run("AddWorker(\"Bob\") SetStamina(\"Bob\", -10)");
        StartedGame.FramesUntil(() => Manager.GetBuffer<Room.RestingWorker>(quarters).Length > 0, 100);
        Assert.Equal(Worker("Bob"), Manager.GetBuffer<Room.RestingWorker>(quarters)[0].Worker);
        return quarters;
    }

    [Fact]
    public void AnExhaustedWorkerRestsInCrewQuartersUntilRested()
    {
        var quarters = QuartersWithBobResting();
        var worker = Worker("Bob");
        // Stamina starting to rise shows he has reached the bed.
        StartedGame.FramesUntil(() => Stamina(worker).CurrentStamina > -10, 1800); // walked to the bed (from a room picked at random)
        var stamina = Stamina(worker).CurrentStamina;
        StartedGame.Frames(60);
        // Sixty frames make one game second, so stamina rises by the base recovery, compared to
        // one decimal place.
        Assert.Equal(stamina + GameManager.Config.workers.baseCrewQuartersRecovery, Stamina(worker).CurrentStamina, 1); // a game second's rest in quarters

        Lua.Run($"SetStamina(\"Bob\", {Stamina(worker).MaxStamina - 1})");
        // At one below maximum he finishes resting within a few frames and loses the Resting
        // component.
        StartedGame.FramesUntil(() => !Manager.HasComponent<Worker.Resting>(worker), 120);
        Assert.Equal(Stamina(worker).MaxStamina, Stamina(worker).CurrentStamina);
        Assert.Empty(Manager.GetBuffer<Room.RestingWorker>(quarters));
    }

    [Fact]
    public void FullCrewQuartersAreNotified()
    {
        var quarters = QuartersWithBobResting();
        Lua.Run("AddWorker(\"Cleo\") SetStamina(\"Cleo\", -10)");
        StartedGame.FramesUntil(() => BankLoanTests.Notified("Notification/CrewQuartersFull"), 60);
        // Only the first worker is in the buffer; the second is turned away with the notification.
        Assert.Equal(new[] { Worker("Bob") }, Manager.GetBuffer<Room.RestingWorker>(quarters).AsNativeArray().Select(r => r.Worker));
    }
}
