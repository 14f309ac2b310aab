using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using static Ledger;
using System.Linq;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

// pulls transactions from the ledger system based on window an user is looking at
// filtering and summation would occur here, along with caching of results
public class LedgerReader
{
    private List<TransactionSummary> _summaries = new();
    public List<TransactionSummary> Summaries { get { return _summaries; } }

    /// <summary>
    /// Totals cover whatever the last ReadDays loaded; with nothing loaded the sum is zero.
    /// </summary>
    public int GetTotal(TransactionType type)
    {
        return _summaries.Where(s => s.Type == type).Sum(s => s.TotalCredits);
    }

    public int GetTotalAmount(TransactionType type)
    {
        return _summaries.Where(s => s.Type == type).Sum(s => s.Amount);
    }

    public List<TransactionSummary> GetDetails(TransactionType type) 
    {
        // Largest credit totals first.
        return _summaries.Where(s => s.Type == type).OrderByDescending(s=>s.TotalCredits).ToList();
    }

    /// <summary>
    /// Replaces Summaries with merged rows for the last numDays days. Detail rows are only read
    /// here, never removed.
    /// </summary>
    public void ReadDays(int numDays)
    {
        _summaries.Clear();
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var singletons = GameManager.Singletons;
        var ledgerEntity = singletons.GetEntity<Ledger>();
        var buffer = em.GetBuffer<Transaction>(ledgerEntity);
        var sum = em.GetBuffer<TransactionSummary>(ledgerEntity);

        // A one-day view uses a rolling 24-hour window over detail rows rather than stored
        // summaries.
        if (numDays == 1)
        {
            ReadLast24Hours(buffer);
            return;
        }

        // include any summaries created in the last N days
        //      note: this uses ".Day" property which is not enabled for use in final builds (DEBUG_ENABLED = false);
        //          this is intended to be a Debug tool of course so that is fine. for future builds, may need a different way to view stats
        var gameTimeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        var worldTime = GameTime.GetWorldTime(gameTimeSystem.CurrentTime);
        // Example: on day 10 with numDays 7, days 4 through 10 are included. Clamped so early days
        // do not go negative.
        int startDay = ((int)worldTime.Day) - numDays + 1; 
        if (startDay < 0)
            startDay = 0;
        NativeHashMap<int, TransactionSummary> temp = new NativeHashMap<int, TransactionSummary>(256, Allocator.Temp);
        foreach (var s in sum)
        {
            // don't forget the current day, which is at the tail end of the summary list (until the day changes, then the summary day will match)
            if (s.Day < startDay)
                continue;

            // merge
            if (temp.TryGetValue(s.GetHashCode(), out var entry))
            {
                entry.Amount += s.Amount;
                entry.TotalCredits += s.TotalCredits;
                temp[s.GetHashCode()] = entry;
            }
            else
            {
                // Day keeps its default here because merged rows span several days.
                temp.Add(s.GetHashCode(), new TransactionSummary
                {
                    Category = s.Category,
                    Type = s.Type,
                    SubType = s.SubType,
                    Amount = s.Amount,
                    Entity = s.Entity,
                    DatabaseId = s.DatabaseId,
                    ItemType = s.ItemType,
                    IngredientProcesses = s.IngredientProcesses,
                    TotalCredits = s.TotalCredits
                });
            }
        }

        // combine transactions that occured today, after day zero
        worldTime.Hour = 0;
        worldTime.Minute = 0.0f;
        var tarray = buffer.AsNativeArray();
        // The shared hash formula lets today's transactions add onto matching stored summaries.
        // The returned index is ignored because nothing is removed here.
        CombineTransactions(ref temp, ref tarray, worldTime.ToSeconds());

        foreach (var s in temp)
        {
            _summaries.Add(s.Value);
        }

        temp.Dispose();
    }

    void ReadLast24Hours(DynamicBuffer<Transaction> transactions)
    {
        var gameTimeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        // Window start: current time minus one day in game seconds.
        float lookAfter = gameTimeSystem.CurrentTime - GameTime.WorldTimeToSeconds( new WorldTime { Day = 1 } );

        NativeHashMap<int, TransactionSummary> temp = new NativeHashMap<int, TransactionSummary>(256, Allocator.Temp);
        var tarray = transactions.AsNativeArray();
        CombineTransactions(ref temp, ref tarray, lookAfter);

        foreach (var s in temp)
        {
            _summaries.Add(s.Value);
        }

        temp.Dispose();
    }
}
