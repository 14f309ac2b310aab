/*
 * Holds the shop-wide economy and simulation state in one ECS component and sets up the entity
 * that carries it. Initialize adds the component with starting values from GameManager.Config and
 * a debug name, then calls EnsureState. EnsureState adds each listed buffer type that is missing
 * and seeds a human player and one rival when the player list is empty. The static player
 * accessors read the PlayerInfoEntry buffer on the entity GameManager reports as the game state,
 * so they depend on that buffer existing. ResetCustomerGroups rebuilds the client group list from
 * the database, and EnsureCustomerSpawnData fills spawn data into groups that lack it.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

/// <summary>
/// Values read with GetComponentData are copies of this struct, so changes to credits, points or
/// Random (whose state advances on each draw) persist only once the struct is written back with
/// SetComponentData.
/// </summary>
public struct GameState : IComponentData {
    public int Credits;
    public float TycoonPoints;

    public int ArcanePower;

    public float QuestTriggerPercentage;

    // How likely is it to spawn new events every second
    public float RandomEventSpawnChance;
    public float LastWholesaleUpdateTime;
    public float LastCustomerSpawnTime;
    public float LastClientGroupsUpdateTime;
    public int SerialNumber;
    public Random Random;

    public ShopBranding Branding;

    /// <summary>
    /// Rounds down to whole points, so 3.7 stored points report as 3.
    /// </summary>
    public int GetTycoonPoints() {
        return (int)math.floor(TycoonPoints);
    }

    /// <summary>
    /// Zero or negative costs count as affordable; otherwise the balance must cover the amount,
    /// e.g. 50 credits covers 50 but not 51.
    /// </summary>
    public bool HasEnoughCredits(int amount) {
        if (amount <= 0) {
            return true;
        }

        return Credits >= amount;
    }

    public void ChangeCredits(int change) {
        Credits += change;
    }

    /// <summary>
    /// Clamps at zero: 2.5 points with a change of -5 become 0, while positive changes keep the
    /// fraction (2.5 + 3 = 5.5).
    /// </summary>
    public void ChangeTycoonPoints(int change) {
        TycoonPoints = math.max(TycoonPoints + change, 0);
    }

    public static void Initialize(Entity entity) {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The seed is drawn from 1 upwards because Unity.Mathematics.Random does not accept a zero
        // seed.
        manager.AddComponentData(entity, new GameState {
            Credits = GameManager.Config.economy.startingCredits,
            TycoonPoints = GameManager.Config.resources.initialTycoonPoints,
            ArcanePower = GameManager.Config.alchemy.baseArcanePower,
            QuestTriggerPercentage = GameManager.Config.quests.initialQuestTriggerPercentage,
            Random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue))
        });
        manager.AddComponentData(entity, new DebugName {
            Value = "Game State"
        });
        EnsureState(entity);
    }

    public static int GetNumPlayers() {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        return manager.GetBuffer<PlayerInfoEntry>(GameManager.Instance.GetGameStateEntity()).Length;
    }

    public static Entity GetPlayerEntity(int index) {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        return manager.GetBuffer<PlayerInfoEntry>(GameManager.Instance.GetGameStateEntity())[index].Player;
    }

    public static PlayerInfo GetPlayerInfo(int index) {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        return manager.GetComponentData<PlayerInfo>(
            manager.GetBuffer<PlayerInfoEntry>(GameManager.Instance.GetGameStateEntity())[index].Player);
    }

    /// <summary>
    /// Adds each buffer only when absent, so it can run again on an existing or restored entity
    /// without wiping its data.
    /// </summary>
    public static void EnsureState(Entity entity) {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (!manager.HasComponent<FameEntry>(entity)) {
            manager.AddBuffer<FameEntry>(entity);
        }

        if (!manager.HasComponent<PotionCategoryFame>(entity)) {
            manager.AddBuffer<PotionCategoryFame>(entity);
        }
        
        if (!manager.HasComponent<RandomEventModifier>(entity)) {
            manager.AddBuffer<RandomEventModifier>(entity);
        }
        
        if (!manager.HasComponent<ClientGroup>(entity)) {
            manager.AddBuffer<ClientGroup>(entity);
        }
        
        if (!manager.HasComponent<ClientGroupModifier>(entity)) {
            manager.AddBuffer<ClientGroupModifier>(entity);
        }

        if (!manager.HasComponent<RecentHappyCustomer>(entity)) {
            manager.AddBuffer<RecentHappyCustomer>(entity);
        }

        if (!manager.HasComponent<PlayerInfoEntry>(entity)) {
            manager.AddBuffer<PlayerInfoEntry>(entity);
        }
        
        if (!manager.HasComponent<Stats.GlobalModifier>(entity)) {
            manager.AddBuffer<Stats.GlobalModifier>(entity);
        }

        if (!manager.HasComponent<CustomerKeyPotionUnlock>(entity)) {
            manager.AddBuffer<CustomerKeyPotionUnlock>(entity);
        }

        // An empty player list is treated as a fresh game, so the human player is added before one
        // rival.
        if (manager.GetBuffer<PlayerInfoEntry>(entity).Length == 0) {
            PlayerInfo.AddPlayer("Human", "Human", "House/Player/Name", 0);
            GameManager.Rivals.AddRival();
        }
    }

    // Fills in spawn data from the customer profiles for groups that have none
    public static void EnsureCustomerSpawnData(Entity entity) {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var customerProfiles = GameManager.Config.scenario.customerProfiles;
        var customerGroups = manager.GetBuffer<ClientGroup>(entity);
        for (int i = 0; i < customerGroups.Length; i++) {
            var cg = customerGroups[i];
            // A zero customer count marks a group as having no spawn data; the first profile whose
            // key matches the group id is copied in.
            if (cg.SpawnData.NumCustomers == 0) {
                foreach (var csd in customerProfiles) {
                    if (csd.Key == cg.CustomerGroupId) {
                        cg.SpawnData = csd.Value;
                        // Buffer elements are structs, so the edited copy must be stored back at
                        // the same index.
                        customerGroups[i] = cg;
                        break;
                    }
                }
            }
        }
    }

    public static void ResetCustomerGroups(Entity entity) {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var gs = manager.GetComponentData<GameState>(entity);
        gs.LastClientGroupsUpdateTime = 0;
        manager.SetComponentData(entity, gs);
        
        var customerGroups = manager.GetBuffer<ClientGroup>(entity);
        customerGroups.Clear();
        
        var customerProfiles = GameManager.Config.scenario.customerProfiles;
        // One group per database row: rows with a matching profile are enabled with its spawn
        // data, others are added disabled with empty spawn data.
        foreach (Database.CustomerGroup row in Database.GetItems<Database.CustomerGroup>()) {
            bool found = false;
            foreach (var csd in customerProfiles) {
                if (csd.Key == row.Id) {
                    customerGroups.Add(new ClientGroup() {
                        CustomerGroupId = row.Id,
                        Enabled = true,
                        Fame = 0,
                        SpawnData = csd.Value
                    });
                    found = true;
                    break;
                }
            }

            if (!found) {
                customerGroups.Add(new ClientGroup() {
                    CustomerGroupId = row.Id,
                    Enabled = false,
                    Fame = 0
                });
            }
        }
    }
}
