using System;
using System.Linq;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;


// order matters for serialization. append only
public struct Ledger : IComponentData
{
    /// <summary>
    /// Stored by integer value, so new categories go at the end and existing rows keep their
    /// meaning.
    /// </summary>
    public enum TransactionCategory
    {
        Credits,
        Items
    }

    public enum TransactionSubType
    {
        None,
        Room,
        RoomContent,
    }

    /// <summary>
    /// Stored by integer value in ledger rows and mixed into summary hash keys, so new types go
    /// before NumTypes and existing ones keep their position.
    /// </summary>
    public enum TransactionType
    {
        None,           // temp? only to match from Ai flow actions

        Wages,
        Wholesales,
        IngredientPurchases,
        Loans,
        Construction,   // entity here should be room being built
        Sales,
        Production,
        Other,          // misc credits mostly used for the game credit comission

        ItemsProduced,
        ItemsUsed,

        Prizes,         // temp, used for minigames? not sure if necessary

        Taxes, // debits for tax, credits for INC or Wellness.

        // keep this last
        NumTypes,
    }

    /// <summary>
    /// Summary rows whose Day is more than this many days behind the current tick day are dropped
    /// by DailyCleanup.
    /// </summary>
    const int MaxSummaryDays = 84;

    /// <summary>
    /// The event lives on its own entity until the next CollectTransactionEvents update records it
    /// and destroys it. This uses the default world directly.
    /// </summary>
    public static void CreateTransaction(TransactionEvent e)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = em.CreateEntity();
        em.AddComponentData( entity, e );
    }

    /// <summary>
    /// Deferred variant: the event entity exists only once the command buffer plays back, so it is
    /// collected on the first update after that.
    /// </summary>
    public static void CreateTransaction(EntityCommandBuffer ecb, TransactionEvent e)
    {
        var entity = ecb.CreateEntity();
        ecb.AddComponent(entity, e);
    }

    /// <summary>
    /// Ledger is read as a singleton elsewhere, so call this for exactly one entity.
    /// </summary>
    public static void Initialize(Entity entity)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        em.AddComponent<Ledger>(entity);
        em.AddBuffer<Transaction>(entity);  // log of all transactions
        em.AddBuffer<TransactionSummary>(entity);   // condensed summary of data suitable for querying
        em.AddBuffer<CustomerRecord>(entity);
        em.AddComponentData(entity, new DebugName { Value = "Ledger" });
    }

    public struct TransactionEvent : IComponentData
    {
        public float Timestamp;
        public TransactionCategory Category;
        public TransactionType Type;
        public TransactionSubType SubType;
        public Entity Entity;

        public Guid DatabaseId;
        public InventoryUnitType ItemType;
        public BitField32 IngredientProcesses;

        public int Amount;  // for most financial transactions (loans, rents, etc) this will default to zero
        public int Credits; // +/- credits
        /// <summary>
        /// Copies every field, but Timestamp is overwritten with the current game time when
        /// collected, so the caller's value does not survive.
        /// </summary>
        public Transaction ToTransaction()
        {
            return new Transaction
            {
                Timestamp = Timestamp,
                Category = Category,
                Type = Type,
                SubType = SubType,
                Entity = Entity,
                DatabaseId = DatabaseId,
                ItemType = ItemType,
                IngredientProcesses = IngredientProcesses,
                Amount = Amount,
                Credits = Credits
            };
        }
    };


    public struct Transaction : IBufferElementData
    {
        public float Timestamp;
        public TransactionCategory Category;
        public TransactionType Type;
        public TransactionSubType SubType;
        public Entity Entity;  // an entity that is almost certainly owned by the ledger. Don't create these unless you ARE owning them in the ledger

        public Guid DatabaseId; // 16 bytes
        public InventoryUnitType ItemType;  // 4 bytes
        public BitField32 IngredientProcesses;  // ? 4 bytes

        public int Amount;  // for most financial transactions (loans, rents, etc) this will default to zero
        public int Credits; // +/- credits

        /// <summary>
        /// Looser than GetHashCode: Other rows match any Other row of the same category, Wages
        /// compare only Entity, and only Construction compares SubType.
        /// </summary>
        public bool Matches(Transaction other)
        {
            if (Category != other.Category)
                return false;
            if (Type != other.Type)
                return false;
            if (Type == TransactionType.Construction && SubType != other.SubType)
                return false;
            if (Type == TransactionType.Other)
                return true;
            if (Type == TransactionType.Wages)
                return Entity == other.Entity;
            return DatabaseId == other.DatabaseId;
        }

        /// <summary>
        /// Combines identifying fields only; Timestamp, Amount and Credits are left out so rows
        /// differing just in those share a key. Multiplication wraps silently in the default
        /// unchecked context. Example: Category Credits (0) and Type Wages (1) give 0*919^1 = 1,
        /// then 1*919^SubType None (0) = 919.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = (int)Category;
            hash = hash * 919 ^ (int)Type;
            hash = hash * 919 ^ (int)SubType;
            hash = hash * 919 ^ Entity.GetHashCode();
            hash = hash * 919 ^ DatabaseId.GetHashCode();
            hash = hash * 919 ^ ((int)ItemType).GetHashCode();
            hash = hash * 919 ^ IngredientProcesses.Value.GetHashCode();
            return hash;
        }

    };

    public struct TransactionSummary : IBufferElementData
    {
        public int Day;
        public TransactionCategory Category;
        public TransactionType Type;
        public TransactionSubType SubType;
        public Entity Entity;  // an entity that is almost certainly owned by the ledger. Don't create these unless you ARE owning them in the ledger

        public Guid DatabaseId; // 16 bytes
        public InventoryUnitType ItemType;  // 4 bytes
        public BitField32 IngredientProcesses;  // why not

        // summary transactions - data has been collated to simplify queries
        public int Amount;  // for most financial transactions (loans, rents, etc) this will default to zero. could just be ignored (=1) for some entities like room transactions
        public int TotalCredits;    // don't store averages, store total credits so we can get more info from this data later

        /// <summary>
        /// Takes a Transaction, not a summary, and applies the same rules as Transaction.Matches.
        /// </summary>
        public bool Matches(Transaction other)
        {
            if (Category != other.Category)
                return false;
            if (Type != other.Type)
                return false;
            if (Type == TransactionType.Construction && SubType != other.SubType)
                return false;
            if (Type == TransactionType.Other)
                return true;
            if (Type == TransactionType.Wages)
                return Entity == other.Entity;
            return DatabaseId == other.DatabaseId;
        }

        /// <summary>
        /// Must stay field-for-field identical to Transaction.GetHashCode. ReadDays puts stored
        /// summaries and fresh transactions into one map keyed by these hashes, and differing
        /// formulas would split the totals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = (int)Category;
            hash = hash * 919 ^ (int)Type;
            hash = hash * 919 ^ (int)SubType;
            hash = hash * 919 ^ Entity.GetHashCode();
            hash = hash * 919 ^ DatabaseId.GetHashCode();
            hash = hash * 919 ^ ((int)ItemType).GetHashCode();
            hash = hash * 919 ^ IngredientProcesses.Value.GetHashCode();
            return hash;
        }
    };


    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateAfter(typeof(PlanningSystemGroup))]
    public class CollectTransactionEvents : SystemBase
    {
        EntityQuery _query;

        protected override void OnCreate()
        {
            // Updates only once a Ledger singleton exists and the ForEach query stored by
            // WithStoreEntityQueryInField has at least one TransactionEvent.
            RequireSingletonForUpdate<Ledger>();
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var gameTime = GetSingleton<GameTime>();
            var stateEntity = GetSingletonEntity<GameState>();

            var ledgerEntity = GetSingletonEntity<Ledger>();
            var transactionBuffer = GetBuffer<Transaction>(ledgerEntity);
            // GameState is a struct copy; the credit changes below take effect only through
            // SetSingleton after the loop.
            var gameState = GetSingleton<GameState>();

            // add transactions
            var statsBuf = GetBuffer<GlobalStat>(stateEntity);
            int totalCredits = 0;
            // Run executes on the main thread without Burst, which lets the lambda log and mutate
            // the captured buffer and locals directly.
            Entities.WithoutBurst().WithName("Add_Ledger_Transactions").WithStoreEntityQueryInField(ref _query).ForEach((in TransactionEvent transaction) =>
            {
                var tmp = transaction.ToTransaction();
                // Timestamps come from current game time, so the buffer stays in time order, which
                // CombineTransactions relies on to trim from the front.
                tmp.Timestamp = gameTime.Time;
                UnityEngine.Debug.Log($"*** transaction {transaction.Type} {transaction.DatabaseId} {transaction.Credits}");
                transactionBuffer.Add(tmp);

                gameState.ChangeCredits(transaction.Credits);

                // Only income counts toward TotalCreditsEarned; debits and zero amounts are
                // skipped.
                if (transaction.Credits > 0)
                {
                    GlobalStats.AddValue(GlobalStatType.TotalCreditsEarned, transaction.Credits, ref statsBuf);
                    totalCredits += transaction.Credits;
                }
            }).Run();
            // Destroying every queried event ensures each is applied once; this must follow Run,
            // which has already consumed them.
            EntityManager.DestroyEntity(_query);
            // Writes back the accumulated credit changes; moving this before the loop would lose
            // them.
            SetSingleton(gameState);
        }
    }

    // this should presently run on day change 6am. might better to run it on day change 0am since NPCs will also make queries on RoomManager at day change
    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateAfter(typeof(CollectTransactionEvents))]
    public class DailyCleanup : SystemBase
    {
        EntityQuery _query;

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<Ledger>();
            _query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());
            RequireForUpdate(_query);
        }

        // only run on day change hour updates
        protected override void OnUpdate()
        {
            var hourTick = GetSingleton<HourTickEvent>();
            // Runs once per day, on the hour-6 tick.
            if (hourTick.Time.Hour != 6)
                return;

            var gameTime = GetSingleton<GameTime>();
            var ledgerEntity = GetSingletonEntity<Ledger>();
            var transactions = GetBuffer<Transaction>(ledgerEntity);    // detail rows
            var summary = GetBuffer<TransactionSummary>(ledgerEntity);  // processed rows

            // combine into summary
            var previousDay = hourTick.Time;
            // The window starts at hour 6 of the previous day. Example: a tick on day 10 at hour 6
            // summarises rows from day 9 hour 6 onward, labels them Day 9, and drops older detail
            // rows, so detail rows survive about two days.
            previousDay.Day--;
            float startTime = GameTime.WorldTimeToSeconds(previousDay);
            var hash = new NativeHashMap<int, TransactionSummary>(512, Allocator.Temp);
            var tarray = transactions.AsNativeArray();
            int removeCount = CombineTransactions(ref hash, ref tarray, startTime);
            // -1 means no row predates the window; otherwise rows 0 through removeCount are
            // removed.
            if (removeCount > -1)
                transactions.RemoveRange(0, removeCount + 1);

            // remove anything older than X days
            int dayToKeep = (int)hourTick.Time.Day - MaxSummaryDays;
            // Example: on day 100, dayToKeep is 16 and rows with Day below 16 are dropped. This
            // assumes rows are ordered by Day, which holds because each cleanup appends one day's
            // rows at the end. If no row reaches dayToKeep, nothing is removed.
            if (dayToKeep > 0)
            {
                int removeIndex = -1;
                for (int i = 0; i < summary.Length; ++i)
                {
                    if (summary[i].Day >= dayToKeep)
                    {
                        removeIndex = i;
                        break;
                    }
                }

                if (removeIndex > 0)
                    summary.RemoveRange(0, removeIndex);
            }

            // add compiled summaries
            foreach (var s in hash)
            {
                // Trimming runs first, so the new rows are never removed. Map iteration order is
                // unspecified, so rows within one day have no fixed order.
                summary.Add(s.Value);
            }
        }
    }

    /// <summary>
    /// Merges transactions at or after startTime into summaries keyed by GetHashCode, adding to
    /// entries already present. Earlier rows are skipped and the last such index is returned, or -1
    /// if none; this is a removable prefix only if the array is in timestamp order. New entries
    /// take Day from startTime.
    /// </summary>
    public static int CombineTransactions(ref NativeHashMap<int, TransactionSummary> summaries, ref NativeArray<Transaction> transactions, float startTime)
    {
        // init summary based on summaries with a matching Type in the rolling day count list
        int removeCount = -1;       // index of last matching value
        var worldTime = GameTime.GetWorldTime(startTime);   // turn back the clock for the summary list
        int day = (int)worldTime.Day;

        for (int i = 0; i < transactions.Length; ++i)
        {
            var t = transactions[i];
            if(t.Timestamp < startTime)
            {
                removeCount = i;
                continue;
            }
            if (summaries.TryGetValue(t.GetHashCode(), out var summary))
            {
                summary.Amount += t.Amount;
                summary.TotalCredits += t.Credits;
                summaries[t.GetHashCode()] = summary;
            }
            else
            {
                summaries.Add(t.GetHashCode(), new TransactionSummary
                {
                    Day = day,
                    Category = t.Category,
                    Type = t.Type,
                    SubType = t.SubType,
                    Amount = t.Amount,
                    Entity = t.Entity,
                    DatabaseId = t.DatabaseId,
                    ItemType = t.ItemType,
                    IngredientProcesses = t.IngredientProcesses,
                    TotalCredits = t.Credits
                });
            }
        }

        return removeCount;
    }
}
