/*
 * Spawns customers into the house whenever a client group's NextSpawnTime has come, subject to
 * tutorial gates and a global minimum interval between spawns. For each due group it reschedules
 * the group, rolls a Regular, Bulk or Premium profile, picks an entrance from guidance signs,
 * builds the customer through SpawnCustomer, and logs a spawn record in the Ledger's
 * CustomerRecord buffer. SpawnCustomer fills in credits, mood, preferred departments, key potion
 * and stamina from the group's spawn data and global modifiers, then gives the customer an
 * enter-shop task.
 */
using System;
using PixelCrushers;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using static Customer;

[UpdateInGroup(typeof(GameSimulationGroup))]
public class SpawnCustomers : SystemBase
{
    /// <summary>
    /// Both values are read from the game configuration once in OnCreate, so later config changes
    /// do not reach this system.
    /// </summary>
    public float _secondsPerGameHour;
    public float _spawnIntervalClamp;
    EntityQuery _cashRegisterQuery, _guidanceSignQuery;

    protected override void OnCreate()
    {
        // Only finished cash registers count, since entities planned for or under construction are
        // excluded. The system does not update without at least one match.
        _cashRegisterQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Shop.CashRegister>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            });

        // Finished guidance signs, read on each spawn to choose an entrance.
        _guidanceSignQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<GuidanceSign>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                }
            });

        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_cashRegisterQuery);
        _secondsPerGameHour = GameManager.Config.time.secondsPerGameHour;
        _spawnIntervalClamp = GameManager.Config.customers.customerSpawnClampFactor;
    }

    protected override void OnUpdate()
    {
        if (GameManager.Tutorial.DisallowCustomerSpawning())
            return;

        if (GameManager.Tutorial.CustomerModifier())
            return;

        var gameState = GetSingleton<GameState>();
        var gameTime = GetSingleton<GameTime>();
        // This check runs before any buffer is touched, so an update inside the minimum interval
        // returns at once.
        if (gameTime.Time < gameState.LastCustomerSpawnTime + GameManager.Config.customers.minimumCustomerSpawnInterval)
            return;

        //Spawn customers
        var gameStateEntity = GetSingletonEntity<GameState>();
        var customerGroupBuffer = GetBuffer<ClientGroup>(gameStateEntity).AsNativeArray();
        var houseEntity = GetSingletonEntity<House>();
        var entrances = GetBuffer<House.Entrance>(houseEntity);
        if (entrances.Length == 0)
            return;

        for (int i = 0; i < customerGroupBuffer.Length; i++)
        {
            // LastCustomerSpawnTime is set after each spawn inside this loop, so with a positive
            // minimum interval at most one customer spawns per update.
            if (gameTime.Time < gameState.LastCustomerSpawnTime + GameManager.Config.customers.minimumCustomerSpawnInterval)
                return;
            if (!customerGroupBuffer[i].Enabled)
                continue;
            // A NextSpawnTime of 0 means the group has not been scheduled yet.
            if (customerGroupBuffer[i].NextSpawnTime == 0)
                continue; // not enabled
            if (customerGroupBuffer[i].NextSpawnTime > gameTime.Time)
                continue;
            var group = customerGroupBuffer[i];
            var item = Database.GetItem<Database.CustomerGroup>(group.CustomerGroupId);
            group.LastSpawnTime = gameTime.Time;
            Debug.Log(string.Format("numDaily {0} {1}", item.Name, group.NumCustomersCurrent));
            // The group is rescheduled before spawning, to the current time plus a random interval
            // based on NumCustomersCurrent.
            group.NextSpawnTime = group.LastSpawnTime + ClientGroup.CalculateInterval(group.NumCustomersCurrent,
                _secondsPerGameHour, _spawnIntervalClamp);
            // The group is written back before SpawnCustomer makes structural changes that would
            // invalidate this array.
            customerGroupBuffer[i] = group;

            var customerProfile = ProfileType.Regular;
            float value = UnityEngine.Random.value;
            // The thresholds are cumulative: with RegularCustomerChance 0.6 and BulkCustomerChance
            // 0.3, a roll of 0.75 gives Bulk and a roll of 0.95 gives Premium.
            if (value < group.SpawnData.RegularCustomerChance)
                customerProfile = ProfileType.Regular;
            else if (value < group.SpawnData.RegularCustomerChance + group.SpawnData.BulkCustomerChance)
                customerProfile = ProfileType.Bulk;
            else
                customerProfile = ProfileType.Premium;

            var entityManager = EntityManager;
            Debug.Log(string.Format("*** SPAWN CUSTOMER {0} {1} {2}", item.Name.ToString(), customerProfile, item.EntityPrefabName));
            // The sign array is allocated with TempJob and disposed right after PickEntrance, once
            // per spawn.
            var signs = _guidanceSignQuery.ToComponentDataArray<GuidanceSign>(Allocator.TempJob);
            var entrance = PickEntrance(entityManager, item, entrances, signs);
            signs.Dispose();
            SpawnCustomer(entityManager, item, customerProfile, ref group.SpawnData, item.EntityPrefabName, entrance );

            gameState.LastCustomerSpawnTime = gameTime.Time;
            SetSingleton(gameState);

            //Statistics
            var recordsBuffer = GetBuffer<CustomerRecord>(GetSingletonEntity<Ledger>());
            recordsBuffer.Add(new CustomerRecord()
                {Timestamp = gameTime.Time, Type = CustomerRecord.EventType.Spawn, CustomerProfile = customerProfile, CustomerGroupId = group.CustomerGroupId});

            // Instantiating the customer and adding the record change entity structure, so the
            // group array and entrance buffer are fetched again before the next iteration.
            customerGroupBuffer = GetBuffer<ClientGroup>(gameStateEntity).AsNativeArray();
            entrances = GetBuffer<House.Entrance>(houseEntity);
        }
    }

    // Note: maybe could calculate in reverse (get the door the signs are pointed to)
    public static House.Entrance PickEntrance(EntityManager manager, Database.CustomerGroup customerGroup,
    DynamicBuffer<House.Entrance> entrances, NativeArray<GuidanceSign> signs )
    {
        // The first entry sign matching the group's first potion category decides: Left picks the
        // first entrance not entered from the right, and Right picks the first entrance entered
        // from the right. If no sign leads to an entrance, one is drawn at random. Range excludes
        // the upper bound, and the caller ensures at least one entrance exists.
        foreach( var sign in signs )
        {
            if( sign.IsEntrySign && customerGroup.PotionCategories[0] == sign.Category )
            {
                foreach( var entrance in entrances )
                {
                    if( sign.Direction == MoveDirection.Left && !entrance.EnterFromRight ||
                        sign.Direction == MoveDirection.Right && entrance.EnterFromRight )
                    {
                        return entrance;
                    }
                }
            }
        }
        return entrances[UnityEngine.Random.Range( 0, entrances.Length )];
    }

    public static Entity SpawnCustomer(EntityManager manager, Database.CustomerGroup customerGroup,
    ProfileType customerProfile, ref CustomerSpawnData spawnData, string prefabName, House.Entrance entrance)
    {
        var customerEntity = Customer.InstantiateCustomer(prefabName, customerGroup, customerProfile);
        // If instantiation fails, nothing else is set up and Entity.Null is returned.
        if (customerEntity == Entity.Null)
            return Entity.Null;

        CustomerProfile profile;
        if (customerProfile == ProfileType.Bulk)
            profile = spawnData.BulkCustomerProfile;
        else if (customerProfile == ProfileType.Premium)
            profile = spawnData.PremiumCustomerProfile;
        else
            profile = spawnData.RegularCustomerProfile;

        Customer.State customerState = new Customer.State
        {
            CustomerGroupId = customerGroup.Id,
            Profile = customerProfile,
        };

        float creditModifier = Stats.GetGlobalModifier(GlobalModifierType.CustomerBudget, customerGroup.Id);
        // Credits are drawn between the profile's bounds and scaled by the budget modifier in
        // percent, so a roll of 150 with +20 gives 180.
        customerState.Credits = Utils.RoundToInt(UnityEngine.Random.Range(profile.MinCredits, profile.MaxCredits) * (1.0f + creditModifier / 100.0f));

        // Move modifiers are queued in a command buffer and played back after the loop, so the
        // modifier buffer is not iterated across a structural change.
        var commandBuffer = new EntityCommandBuffer(Allocator.TempJob);
        var gameStateEntity = GameManager.Instance.GetGameStateEntity();
        var groupModifierBuffer = manager.GetBuffer<ClientGroupModifier>(gameStateEntity);
        foreach (var modifier in groupModifierBuffer)
        {
            // Each modifier for all groups or for this group rolls its own mood chance. Moods that
            // hit are combined as flags, and Manic or Panic also adds a faster walk.
            if ((modifier.GroupId == Guid.Empty) || (modifier.GroupId == customerGroup.Id))
            {
                if ((modifier.CustomerMoodChance > 0) && (UnityEngine.Random.value < modifier.CustomerMoodChance))
                {
                    customerState.Mood |= modifier.MoodModifier;
                    if (modifier.MoodModifier == Mood.Manic)
                        commandBuffer.AddComponent(customerEntity, new NPCMoveModifier { WalkAnimation = "Manic run", MoveSpeedMultiplier = 1.5f } );
                    else if (modifier.MoodModifier == Mood.Panic)
                        commandBuffer.AddComponent(customerEntity, new NPCMoveModifier { WalkAnimation = "Panic Run*", MoveSpeedMultiplier = 1.5f } );
                }
            }
        }
        commandBuffer.Playback(manager);
        commandBuffer.Dispose();

        FixedList128<PotionCategory> potionCategories = new FixedList128<PotionCategory>();
        foreach (var p in customerGroup.PotionCategories)
        {
            var category = p;
            potionCategories.Add(ref category);
        }

        customerState.PreferredDepartments = potionCategories;

        // Manic or panicked customers get a hot potion. If that yields no recipe, or the customer
        // has neither mood, the key potion comes from the first preferred department, so the group
        // must list at least one potion category.
        if ((customerState.Mood & (Mood.Manic | Mood.Panic)) != 0)
            customerState.KeyPotionRecipeId = CustomerKeyPotions.PickHotPotion();

        if (customerState.KeyPotionRecipeId == Guid.Empty)
            customerState.KeyPotionRecipeId = CustomerKeyPotions.PickKeyPotion(customerState.PreferredDepartments[0]);
        manager.AddComponentData(customerEntity, customerState);

        var staminaData = manager.GetComponentData<NPC.Stamina>(customerEntity);
        staminaData.CurrentStamina = UnityEngine.Random.Range(profile.MinStamina, profile.MaxStamina);

        // Stamina is rolled from the profile and scaled by the action points modifier in percent,
        // so 10 with +50 becomes 15. Current, max and unmodified max all start equal.
        float actionPointsModifier = Stats.GetGlobalModifier(GlobalModifierType.CustomerActionPoints, customerGroup.Id);
        staminaData.CurrentStamina = Utils.RoundToInt(staminaData.CurrentStamina * (1.0f + actionPointsModifier / 100.0f));
        staminaData.UnmodifiedMaxStamina = staminaData.CurrentStamina;
        staminaData.MaxStamina = staminaData.CurrentStamina;
        manager.SetComponentData(customerEntity, staminaData);

        // The customer starts at the scene's spawn X position and leaves the idle state with an
        // enter-shop task toward the chosen entrance.
        manager.SetComponentData(customerEntity, new Translation { Value = new float3(GameManager.HouseSceneManager.Scene.customerSpawnXPosition, 0, 0) });
        NPC.CreateTask<CustomerTaskEnterShop>(manager, customerEntity, Entity.Null, new CustomerTaskEnterShop() { Entrance = entrance });
        manager.RemoveComponent<NPC.Idle>(customerEntity);
        return customerEntity;
    }
}
