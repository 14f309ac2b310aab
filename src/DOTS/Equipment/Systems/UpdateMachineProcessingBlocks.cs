/*
 * Rebuilds each tagged machine's working processing blocks from its base blocks, stretching or
 * shrinking every run of blocks by a workload delta. The delta comes from the operator's skill,
 * trait and perk bonuses, mood and the room's workload-decrease stat. One scheduled job does the
 * work, and all structural and component writes go through an end-of-simulation command buffer.
 * The machine's current block index is moved onto the rebuilt layout. The UpdateProcessingBlocks
 * tag is then removed, so a machine is reprocessed only when tagged again.
 */
using System;
using System.Runtime.InteropServices;
using BovineLabs.Event.Systems;
using static Equipment;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
[UpdateBefore(typeof(UpdateProcessingMachines))]
public class UpdateMachineProcessingBlocks : SystemBase
{
	/// <summary>
	/// Filled by WithStoreEntityQueryInField with the query of the ForEach in OnUpdate, which
	/// covers machines carrying UpdateProcessingBlocks.
	/// </summary>
	EntityQuery query;
	
	/// <summary>
	/// Created in OnCreateForCompiler under the name "Update_Processing_Blocks".
	/// </summary>
	private Unity.Profiling.ProfilerMarker m_ProfilerMarker;

	/// <summary>
	/// A run of consecutive blocks sharing one NeedsOperator value, given by its first block index
	/// and its block count.
	/// </summary>
	struct Phase
	{
		public bool Active;
		public int Start;
		public int Length;
	}

	
	/// <summary>
	/// Splits the base blocks into maximal runs of equal NeedsOperator and returns true if any run
	/// has NeedsOperator false. For example, [T,T,F,F,F,T] gives (T,0,2), (F,2,3), (T,5,1) and
	/// returns true. An empty buffer leaves the list cleared and returns false.
	/// </summary>
	static bool GetPhases(DynamicBuffer<BaseProcessingBlock> blocks, ref NativeList<Phase> phases)
	{
		phases.Clear();
		
		if(blocks.Length == 0)
			return false;
		
		bool hasInactiveBlocks = false;
		
		int index = 0;
		do
		{
			Phase phase = new Phase {
				Active = blocks[index].NeedsOperator,
				Start = index,
				Length = 1,
			};
			
			index++;
			// Extends the current run until the flag changes or the buffer ends; the outer
			// do-while then starts the next run at that index.
			while(index < blocks.Length && blocks[index].NeedsOperator == phase.Active)
			{
				phase.Length++;
				index ++;
			}
			
			phases.Add(phase);
			if (!phase.Active)
				hasInactiveBlocks = true;

		} while(index < blocks.Length);

		return hasInactiveBlocks;
	}

	/// <summary>
	/// Maps a flat block index to a phase and an offset inside it by summing phase lengths. With
	/// lengths 2,3,1, block 4 gives phase 1, offset 2.
	/// </summary>
	static void BlockToPhase(int block, NativeList<Phase> phases, out int phase, out int index)
	{
		int startIndex = 0;
		for (int i = 0; i < phases.Length; i++)
		{
			if (startIndex + phases[i].Length > block)
			{
				phase = i;
				index = block - startIndex;
				return;
			}

			startIndex += phases[i].Length;
		}

		// Past the end, the start of the last phase is recovered, so the offset is measured from
		// it and can exceed that phase's length.
		int lastIndex = startIndex - phases[phases.Length - 1].Length;
		
		phase = phases.Length-1;
		index = block - lastIndex;
	}

	protected override void OnCreateForCompiler()
	{
        base.OnCreateForCompiler();

		m_ProfilerMarker = new Unity.Profiling.ProfilerMarker("Update_Processing_Blocks");
	}

	protected override void OnUpdate()
	{
		var moodModifiers = World.GetExistingSystem<WorkerUpdateMood>().moodModifiers;
		var ecbSystem = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>();
		var ecb = ecbSystem.CreateCommandBuffer();
		var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
		
		var underConstructionFromEntity = GetComponentDataFromEntity<UnderConstruction>(true);
		var requiredSkillFromEntity = GetComponentDataFromEntity<RequiredSkill>(true);
		var hasOperatorFromEntity = GetComponentDataFromEntity<HasOperator>(true);
		var machineFromEntity = GetComponentDataFromEntity<Machine>(true);
		var bufferFromEntity = GetBufferFromEntity<WorkerTraitEntry>(false);
		var skillFromEntity = GetBufferFromEntity<Worker.Skill>(false);
		var workerStateFromEntity = GetComponentDataFromEntity<Worker.State>(true);

		var bottler = GetComponentDataFromEntity<Bottler>(true);
		var laboratory = GetComponentDataFromEntity<LaboratoryKit>(true);
		var cultivator = GetComponentDataFromEntity<Cultivator>(true);
		var statusIconFromEntity = GetComponentDataFromEntity<NPCStatusIcon>(true);
		var operatorWorkloadBonusFromEntity = GetComponentDataFromEntity<OperatorWorkloadBonus>(true);
		
		var statsData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
		
		var contentFromEntity = GetBufferFromEntity<RoomContentEntry>(false);
		// A default Guid, used to tell whether the prefab has an id when filtering the room's
		// workload stat.
		Guid emptyGuid = new Guid();
		var processingFromEntity = GetComponentDataFromEntity<Processing>(true);
		
		Entities.ForEach((Entity machineEntity, ref DynamicBuffer<ProcessingBlock> blocks,
			in DynamicBuffer<BaseProcessingBlock> baseBlocks, in EntityPrefab prefab,
			in RoomContent content) =>
		{
			// Under construction, buildLevel comes from the construction state and the skill stays
			// Greasing; otherwise both come from RequiredSkill.
			Worker.SkillType skillType = Worker.SkillType.Greasing;
			int buildLevel = 1;
			if (underConstructionFromEntity.HasComponent(machineEntity))
			{
				buildLevel = underConstructionFromEntity[machineEntity].BuildLevel;
			}
			else
			{
				var requiredSkill = requiredSkillFromEntity[machineEntity];
				skillType = requiredSkill.Skill;
				buildLevel = requiredSkill.MinimumLevel;
			}

			int blocksToAdd = 0;
			float diceDamper = 1;
			if (hasOperatorFromEntity.HasComponent(machineEntity))
			{
				var worker = hasOperatorFromEntity[machineEntity].Worker;

				var traitBuffer = bufferFromEntity[worker];
				var skillData = skillFromEntity[worker];
				// The skill buffer is indexed by the SkillType enum value, so its order must match
				// the enum.
				var buffLevel = skillData[(int)skillType].Value;

				var workerState = workerStateFromEntity[worker];
				var moodStats =  WorkerUpdateMood.GetMoodModifiers(moodModifiers, workerState.MoodStatus);
				
				var trait = WorkerTrait.None;

				
				if (underConstructionFromEntity.HasComponent(machineEntity))
				{
					WorkerTraits.GetValues(traitData, traitBuffer, WorkerTrait.Constructor, out var buffFlat, out var buffMultiplier);
					buffLevel += (int)buffFlat;
					trait = WorkerTrait.Constructor;
				}else if (skillType == Worker.SkillType.Alchemy && laboratory.HasComponent(machineEntity))
				{
					WorkerTraits.GetValues(traitData, traitBuffer, WorkerTrait.Scholar, out var buffFlat, out var buffMultiplier);
					buffLevel += (int)buffFlat;
					trait = WorkerTrait.Scholar;
				}else if (skillType == Worker.SkillType.Gardening && cultivator.HasComponent(machineEntity))
				{
					WorkerTraits.GetValues(traitData, traitBuffer, WorkerTrait.Forager, out var buffFlat, out var buffMultiplier);
					// For the Forager trait, the flat value becomes a multiplier on every phase
					// length rather than a level bonus, and applies only when non-zero.
					if (buffFlat != 0)
					{
						diceDamper = buffFlat;
						trait = WorkerTrait.Forager;
					}
				}
				else if(bottler.HasComponent(machineEntity))
				{
					WorkerTraits.GetValues(traitData, traitBuffer, WorkerTrait.Speed_Bottler, out var buffFlat, out var buffMultiplier);
					buffLevel += (int)buffFlat;
					trait = WorkerTrait.Speed_Bottler;
				}

				// Any level surplus beyond one caps at a single removed block before perks and
				// mood. For example, build level 3 against a buffed level of 6 gives -1, not -3.
				blocksToAdd = math.max(buildLevel - buffLevel, -1);

				if (machineFromEntity.HasComponent(machineEntity))
				{
					var machine = machineFromEntity[machineEntity];
					var machinePerk = machine.WorkloadPerk;
					if (machinePerk != WorkerTrait.None)
					{
						WorkerTraits.GetValues(traitData, traitBuffer, machinePerk, out var buffFlat, out var buffMultiplier);
						// The machine's workload perk subtracts its flat value directly from the
						// block delta and takes over as the trait shown in the bubble.
						blocksToAdd -= (int)buffFlat;
						trait = machinePerk;
					}
				}
				
				blocksToAdd += moodStats.WorkloadModifier;

				// The worker is shown as Efficient when blocks are removed or the Forager
				// multiplier applies.
				if (blocksToAdd < 0 || diceDamper != 1)
				{
					var bubble = statusIconFromEntity[worker];
					bubble.HeadIcon = NPCStatusIcon.IconType.Efficient;
					if (trait != WorkerTrait.None)
					{
						bubble.MoodBubbleTrait = trait;
					}
					ecb.SetComponent(worker, bubble);
				}

				if (!underConstructionFromEntity.HasComponent(machineEntity))
				{
					// Stores the operator's delta on the machine. When no operator is present
					// later, this value is reused, except on cultivators.
					ecb.AddComponent(machineEntity, new OperatorWorkloadBonus() {Value = blocksToAdd});
				}
			}
			else if (operatorWorkloadBonusFromEntity.HasComponent(machineEntity) && !cultivator.HasComponent(machineEntity))
			{
				blocksToAdd = operatorWorkloadBonusFromEntity[machineEntity].Value;
			}

			int blocksToAddAfterDecrease = blocksToAdd;
			var contentEntries = contentFromEntity[content.Room];
			// The room stat is filtered to this machine, and additionally by prefab id only when
			// that id is not the default Guid.
			int workloadDecrease = (int)Stats.GetModifierWithFilter(statsData, contentEntries, StatType.WorkloadDecrease, machineEntity,
				!prefab.Id.Equals(emptyGuid), prefab.Id);
			blocksToAddAfterDecrease -= workloadDecrease;
			

			var phases = new NativeList<Phase>(Allocator.Temp);
			GetPhases(baseBlocks, ref phases);
			
			int currentPhase = -1;
			int currentBlock = -1;
			var processingMachine = default(Processing);
			if (processingFromEntity.HasComponent(machineEntity))
			{
				processingMachine = processingFromEntity[machineEntity];
				// Records where processing was, as a phase and an offset, before the blocks are
				// rebuilt.
				BlockToPhase(processingMachine.CurrentBlockIndex, phases, out currentPhase, out currentBlock);
			}
			
			blocks.Clear();
			if (blocksToAddAfterDecrease == 0 && diceDamper == 1)
			{
				// With no change, the base blocks are copied as is, which relies on both block
				// types having the same layout.
				blocks.CopyFrom(baseBlocks.Reinterpret<ProcessingBlock>());
				GetPhases(baseBlocks, ref phases);
			}
			else
			{
				int index = 0;
				for (int j = 0; j < phases.Length; j++)
				{
					var block = new ProcessingBlock() {NeedsOperator = phases[j].Active};
					var phase = phases[j];
					phase.Start = index;
					// Every phase receives the same delta and then the multiplier, keeping at
					// least one block. For example, length 3 with delta -1 and multiplier 2 gives
					// 4, and length 1 with delta -2 gives 1.
					phase.Length = Mathf.Max(Utils.RoundToInt((phase.Length + blocksToAddAfterDecrease) * diceDamper), 1);
					
					for (int i = 0; i < phase.Length; i++)
					{
						blocks.Add(block);
					}

					index += phase.Length;
					phases[j] = phase;
				}
			}

			if (currentPhase != -1)
			{
				// In a phase that needs an operator, processing restarts at the phase's first
				// block; otherwise it keeps its offset within the phase.
				if (phases[currentPhase].Active)
				{
					processingMachine.CurrentBlockIndex = phases[currentPhase].Start;
				}
				else
				{
					processingMachine.CurrentBlockIndex = phases[currentPhase].Start + currentBlock;
				}

				// Keeps the index inside the rebuilt buffer, and Progress is set to match that
				// index.
				if (processingMachine.CurrentBlockIndex >= blocks.Length)
					processingMachine.CurrentBlockIndex = blocks.Length - 1;
				processingMachine.Progress = processingMachine.CurrentBlockIndex;
				ecb.SetComponent(machineEntity, processingMachine);
			}
			phases.Dispose();
			
			// Removing the tag stops the machine from being rebuilt again until something re-adds
			// it.
			ecb.RemoveComponent<UpdateProcessingBlocks>(machineEntity);
		}).WithBurst()
			.WithAll<UpdateProcessingBlocks>()
			.WithStoreEntityQueryInField(ref query)
			.WithReadOnly(underConstructionFromEntity)
			.WithReadOnly(requiredSkillFromEntity)
			.WithReadOnly(hasOperatorFromEntity)
			.WithReadOnly(workerStateFromEntity)
			.WithReadOnly(laboratory)
			.WithReadOnly(cultivator)
			.WithReadOnly(bottler)
			.WithReadOnly(machineFromEntity)
			.WithReadOnly(statusIconFromEntity)
			.WithReadOnly(operatorWorkloadBonusFromEntity)
			.WithReadOnly(processingFromEntity)
			.Schedule();
		// Makes command buffer playback wait for the scheduled job that records into it.
		ecbSystem.AddJobHandleForProducer(Dependency);
	}
}
