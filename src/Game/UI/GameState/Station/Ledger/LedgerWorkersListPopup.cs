using System;
using System.Collections.Generic;
using System.Text;
using static Stats;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class LedgerWorkersListPopup : MonoBehaviour, IHideable
{
	private LedgerWorkerStats _worker;

	public LedgerWorkerStats Stats
	{
		get
		{
			return this._worker;
		}
	}

	public bool IsVisible { get; set; }

	public void Initialize(LedgerWorkerStats worker_)
	{
		this.IsVisible = true;
		this.Clear();
		this._worker = worker_;
		foreach (object obj in this.skillParent)
		{
			UnityEngine.Object.Destroy(((Transform)obj).gameObject);
		}
		this._skills.Clear();
		for (int i = 0; i < this._worker.skills.Count; i++)
		{
			LedgerWorkersListSkills component = UnityEngine.Object.Instantiate<GameObject>(this.skillPrefab, this.skillParent).GetComponent<LedgerWorkersListSkills>();
			if (component != null)
			{
				component.Initialize(this._worker.skills[(int)GameConfiguration.WorkerSkillDisplayOrder[i]], null);
			}
			this._skills.Add(component);
		}
		RectTransform component2 = this.workerMood.GetComponent<RectTransform>();
		if (component2 != null)
		{
			GameManager.Tutorial.Graphics.AddGraphicRect("CB_16", "workermoodtext", component2, false, false, 0f, 0f);
		}
		GameManager.Tutorial.SetBarkGraphicState("CB_16", 1, -1, -1);
		this.InitializeMoodTooltips();
		this.UpdateContents();
	}

    private void InitializeMoodTooltips()
    {
        StringBuilder sb = new StringBuilder();
        Worker.MoodState moodState;
        string colon = Localize.GetColon();

        for (int i = 0; i < this.moodGaugeTooltips.Length; i++)
        {
            sb.Clear();

            int startRange = 0;
            int endRange = 0;
            switch (i)
            {
                case 0:
                    startRange = -60;
                    endRange = -100;
                    break;
                case 1:
                    startRange = -20;
                    endRange = -60;
                    break;
                case 2:
                    startRange = -20;
                    endRange = 20;
                    break;
                case 3:
                    startRange = 20;
                    endRange = 60;
                    break;
                case 4:
                    startRange = 60;
                    endRange = 100;
                    break;
            }

            moodState = (Worker.MoodState)i + 1;

            sb.AppendFormat("{0:+#;-#} - {1:+#;-#}{2} {3}\n", startRange, endRange, colon, Localize.GetText($"Worker/Mood/{moodState}"));

            AddMoodEffectsText(sb, moodState);

            // add mood resistance
            if (i != 2)
            {
                GameConfiguration.Workers workerConfig = GameManager.Config.workers;
                float resistanceRange = workerConfig.moodResistanceEndPoint - workerConfig.moodResistanceStartPoint;
                float startRangeResist = Mathf.Clamp((Mathf.Abs(startRange) - workerConfig.moodResistanceStartPoint) / resistanceRange * workerConfig.moodResistanceMax, 1f, workerConfig.moodResistanceMax);
                float endRangeResist = Mathf.Clamp((Mathf.Abs(endRange) - workerConfig.moodResistanceStartPoint) / resistanceRange * workerConfig.moodResistanceMax, 1f, workerConfig.moodResistanceMax);

                if (Mathf.Sign(startRange) == 1 && Mathf.Sign(endRange) == 1)
                {
                    startRangeResist *= -1f;
                    endRangeResist *= -1f;
                }

                sb.AppendFormat("<sprite name=\"SmallBullet\">{0:+#;-#} - {1:+#;-#} {2}\n", startRangeResist, endRangeResist, Localize.GetText("Worker/Mood/ResistanceEffect"));
            }
            sb.Append("\n");
            sb.Append(Localize.GetText("Worker/Mood/FitExplanation", -100, GameManager.Config.workers.workerMoodAfterBreak));

            this.moodGaugeTooltips[i].SetText(sb.ToString());
        }
    }

    public void UpdateContents()
	{
		this._worker.values.UpdateValues(this._worker.entity);
		foreach (LedgerWorkersListSkills ledgerWorkersListSkills in this._skills)
		{
			ledgerWorkersListSkills.UpdateDots(false);
		}
		string colon = Localize.GetColon();
		this.workerStamina.SetText(Localize.GetText("Worker/Stamina") + colon + " <color=#646464>" + this._worker.values.staminaCurrent.ToString() + "</color>/" + this._worker.values.staminaFull.ToString());
		if (this._worker.isClone)
		{
			this.workerExperience.SetText(Localize.GetText("Worker/Experience") + " <color=#646464>" + this._worker.values.experienceCurrent.ToString() + "</color>");
		}
		else
		{
			this.workerExperience.SetText(Localize.GetText("Worker/Experience") + " <color=#646464>" + this._worker.values.experienceCurrent.ToString() + "</color>/" + this._worker.values.experienceFull.ToString());
		}
		if (this._worker.entity == Entity.Null)
		{
			this.workerMood.text = Localize.GetText("Worker/Mood") + colon + " " + Localize.GetText("Worker/Mood/Happy");
			this.workerMoodChange.text = "";
			this.moodGauge.gameObject.SetActive(false);
			this.workerTask.SetText(this._worker.values.task);
			return;
		}
		int num = (int)this._worker.values.mood;
		int num2 = (int)this._worker.values.moodChange;
		Worker.MoodState moodState = this._worker.values.moodStatus;
		if (moodState == Worker.MoodState.None)
		{
			moodState = Worker.MoodState.Neutral;
		}
		string text = Localize.GetText($"Worker/Mood/{moodState}");
		GameConfiguration.Workers workers = GameManager.Config.workers;
		float num3 = 0f;
		if (Mathf.Abs(this._worker.values.mood) > workers.moodResistanceStartPoint)
		{
			float num4 = workers.moodResistanceEndPoint - workers.moodResistanceStartPoint;
			num3 = -Mathf.Lerp(0f, workers.moodResistanceMax, (Mathf.Abs(this._worker.values.mood) - workers.moodResistanceStartPoint) / num4) * Mathf.Sign(this._worker.values.mood);
		}
		this.moodGauge.gameObject.SetActive(true);
		this.SetMoodGauge((float)num);
		string text2 = "";
		if (num2 > 0)
		{
			text2 = "<sprite name=\"ArrowIncrease\">";
		}
		else if (num2 < 0)
		{
			text2 = "<sprite name=\"ArrowDecrease\">";
		}
		this.workerMood.text = string.Format("{0}{1} {2} ({3})", new object[]
		{
			Localize.GetText("Worker/Mood"),
			colon,
			text,
			num
		});
		if (num3 != 0f)
		{
			this.workerMoodChange.text = string.Format("{0}{1} {2:+#;-#;0} / {3} {4}", new object[]
			{
				Localize.GetText("Worker/MoodChange"),
				colon,
				num2,
				Localize.GetText("Plural/hour/0"),
				text2
			});
		}
		else
		{
			this.workerMoodChange.text = string.Format("{0}{1} {2:+#;-#;0} / {3} {4}", new object[]
			{
				Localize.GetText("Worker/MoodChange"),
				colon,
				num2,
				Localize.GetText("Plural/hour/0"),
				text2
			});
		}
		StringBuilder stringBuilder = new StringBuilder();
		string text3 = Localize.GetText("Worker/CurrentMood");
		stringBuilder.Append(string.Format("{0} {1} ({2})\n", text3, num, text));
		string value = string.Format("{0}{1} {2:+#;-#;0} / {3} {4}", new object[]
		{
			Localize.GetText("Worker/MoodChange/Short"),
			colon,
			num2,
			Localize.GetText("Plural/hour/0"),
			text2
		});
		stringBuilder.Append(value);
		StringBuilder stringBuilder2 = new StringBuilder();
		if (this._worker.values.roomRating != 0f)
		{
			string text4 = Localize.GetText("Room/Rating").Replace(":", "");
			stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", this._worker.values.roomRating, text4);
		}
		List<float> workerMoodPenaltyPerLevel = GameManager.Config.workers.workerMoodPenaltyPerLevel;
		float num5 = workerMoodPenaltyPerLevel[Mathf.Clamp(this._worker.values.level - 1, 0, workerMoodPenaltyPerLevel.Count - 1)];
		if (num5 != 0f)
		{
			stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", num5, Localize.GetText("Worker/Mood/LevelPenalty"));
		}
		if (num3 != 0f)
		{
			stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", num3, Localize.GetText("Worker/Mood/Resistance"));
		}
		if (this._worker.values.promotionMoodPenalty != 0f)
		{
			stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", this._worker.values.promotionMoodPenalty, Localize.GetText("Worker/Mood/WantsPromotion"));
		}

		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		Entity gameStateEntity = GameManager.Instance.GetGameStateEntity();
		DynamicBuffer<GlobalModifier> buffer = entityManager.GetBuffer<GlobalModifier>(gameStateEntity);
		using (Unity.Collections.NativeArray<GlobalModifier>.Enumerator enumerator2 = buffer.GetEnumerator())
		{
			while (enumerator2.MoveNext())
			{
				GlobalModifier globalModifier = enumerator2.Current;
				if (globalModifier.Type == GlobalModifierType.RoomRating || globalModifier.Type == GlobalModifierType.WorkerMood)
				{
					int num6 = Mathf.RoundToInt(globalModifier.Value);
					if (num6 == 0)
					{
						num6 = (int)Mathf.Sign(globalModifier.Value);
					}
					if (!string.IsNullOrEmpty(globalModifier.EventName.ToString()) && string.IsNullOrEmpty(globalModifier.SourceName.ToString()))
					{
						stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", num6, Localize.GetText("RandomEvent/" + globalModifier.EventName.ToString() + "/Name"));
					}
					else
					{
						stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", num6, globalModifier.GetDescription());
					}
				}
			}
		}

		EntityQuery qry = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().globalContentStatModifierQuery;
		var roomEntities = qry.ToEntityArray(Unity.Collections.Allocator.Temp);
		foreach (var ent in roomEntities)
		{
			DynamicBuffer<RoomContent.GlobalStatModifier> decorationMods = entityManager.GetBuffer<RoomContent.GlobalStatModifier>(ent);
			foreach (var mod in decorationMods)
			{
				if (mod.Stat == StatType.MoodChange)
				{
					var prefab = entityManager.GetComponentData<EntityPrefab>(ent);
					var name = Localize.GetText(prefab.PrefabName.ToString() + "/Name");
					stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", mod.Value, name);
				}
			}
		}

		DynamicBuffer<NPCStatModifier> buffer2 = entityManager.GetBuffer<NPCStatModifier>(this._worker.entity);
		foreach (NPCStatModifier npcstatModifier in buffer2)
		{
			if (npcstatModifier.Type == StatType.MoodChange)
			{
				int num7 = Mathf.RoundToInt(npcstatModifier.Value);
				if (num7 == 0)
				{
					num7 = (int)Mathf.Sign(npcstatModifier.Value);
				}
				stringBuilder2.AppendFormat("{0:+#;-#} {1}\n", num7, npcstatModifier.GetDescription());
			}
		}

        var buf = entityManager.GetBuffer<WorkerTraitEntry>(this._worker.entity);
        AddTraitText(stringBuilder2, entityManager, buf, WorkerTrait.Resilient);
        AddTraitText(stringBuilder2, entityManager, buf, WorkerTrait.Cool);
        AddTraitText(stringBuilder2, entityManager, buf, WorkerTrait.Diva);
        AddTraitText(stringBuilder2, entityManager, buf, WorkerTrait.Zen);
        AddTraitText(stringBuilder2, entityManager, buf, WorkerTrait.Tranquil);
        AddTraitText(stringBuilder2, entityManager, buf, WorkerTrait.Cry_Baby);

        if (stringBuilder2.Length > 0)
		{
			stringBuilder.Append(string.Format("\n<indent=1em>{0}</indent>", stringBuilder2));
		}
		AddMoodEffectsText(stringBuilder, this._worker.values.moodStatus);
		string p = stringBuilder.ToString();
		this.workerMood.GetComponent<Tooltip>().SetText(p);
		this.workerMoodChange.GetComponent<Tooltip>().SetText(p);
		this.workerTask.SetText(this._worker.values.task);
	}

	private void AddMoodEffectsText(StringBuilder builder, Worker.MoodState state)
	{
		if (state == Worker.MoodState.None || state == Worker.MoodState.Neutral)
		{
			return;
		}
		GameConfiguration.WorkerMoodModifiers workerMoodModifiers = GameManager.Config.workers.workerMoodModifiers[(int)(state - 1)];
		builder.Append("\n");
		builder.Append(Localize.GetText("Worker/Mood/Effects"));
		builder.Append("\n<indent=1em>");
		string percentSign = Localize.GetPercentSign();
		string value = "<sprite name=\"SmallBullet\">";
		this.AddMoodModifierText(builder, workerMoodModifiers.MoveSpeedMultiplier, "Worker/Modifiers/MovementSpeed");
		this.AddMoodModifierText(builder, workerMoodModifiers.StaminaMultiplier, "Worker/Modifiers/StaminaConsumption");
		this.AddMoodModifierText(builder, workerMoodModifiers.XPGainMultiplier, "Worker/Modifiers/ExperienceGain");
		if (workerMoodModifiers.WorkloadModifier < 0)
		{
			builder.Append(value);
			builder.AppendFormat(Localize.GetText("Worker/Modifiers/WorkloadsDecreased"), Mathf.Abs(workerMoodModifiers.WorkloadModifier));
			builder.Append("\n");
		}
		else if (workerMoodModifiers.WorkloadModifier > 0)
		{
			builder.Append(value);
			builder.AppendFormat(Localize.GetText("Worker/Modifiers/WorkloadsIncreased"), workerMoodModifiers.WorkloadModifier);
			builder.Append("\n");
		}
		builder.Append("</indent>");
	}

	private void AddMoodModifierText(StringBuilder builder, float value, string locKey)
	{
		if (value != 1f)
		{
			builder.AppendFormat("<sprite name=\"SmallBullet\">{0:+#;-#}{1} {2}\n", (int)((value - 1f) * 100f), Localize.GetPercentSign(), Localize.GetText(locKey));
		}
	}

	private void SetMoodGauge(float mood)
	{
		float num = (mood + 100f) / 200f;
		this.moodNeedle.anchoredPosition = new Vector2(this.moodGauge.rect.size.x * num, this.moodNeedle.anchoredPosition.y);
	}

	private void AddTraitText(StringBuilder builder, EntityManager manager, DynamicBuffer<WorkerTraitEntry> traitBuf, WorkerTrait trait)
	{
		float num, num2;
		WorkerTraits.GetValues(in traitBuf, trait, out num, out num2);
		if(num != 0f)
        {
            if(trait == WorkerTrait.Zen)
            {
                Entity npcCurrentRoom = manager.GetComponentData<NPC.State>(this._worker.entity).CurrentRoom;

                if (npcCurrentRoom != Entity.Null && manager.HasComponent<Room>(npcCurrentRoom))
                {
                    var roomContent = manager.GetBuffer<RoomContentEntry>(npcCurrentRoom);
                    foreach (var c in roomContent)
                    {
                        if((c.ContentType & RoomContentType.Equipment) > 0)
                        {
                            if(manager.HasComponent<Cultivator>(c.Value))
                            {
                                builder.AppendFormat("{0:+#;-#} {1}\n", (int)num, Localize.GetText("Trait/" + trait + "/Name"));
                                break;
                            }
                        }
                    }
                }
                return;
            }
            if(trait == WorkerTrait.Tranquil || trait == WorkerTrait.Cry_Baby)
            {
				builder.AppendFormat("{0:+#;-#}{1} {2}\n", (int)num, Localize.GetPercentSign(), Localize.GetText("Trait/" + trait + "/Name"));
				return;
			}
			builder.AppendFormat("{0:+#;-#} {1}\n", (int)num, Localize.GetText("Trait/" + trait + "/Name"));
		}
	}

	public void Clear()
	{
		foreach (object obj in this.skillParent)
		{
			UnityEngine.Object.Destroy(((Transform)obj).gameObject);
		}
		this.workerStamina.SetText("");
		this.workerExperience.SetText("");
		this.workerMood.SetText("");
		this.workerMoodChange.SetText("");
		this.workerTask.SetText("");
		this._worker = null;
	}

	public void Hide()
	{
		Addressables.ReleaseInstance(base.gameObject);
	}

	public TextMeshProUGUI workerStamina;

	public TextMeshProUGUI workerExperience;

	public TextMeshProUGUI workerMood;

	public TextMeshProUGUI workerMoodChange;

	public TextMeshProUGUI workerTask;

	public RectTransform moodGauge;

	public RectTransform moodNeedle;

	public Tooltip[] moodGaugeTooltips;

	public Transform skillParent;

	public GameObject skillPrefab;

	private List<LedgerWorkersListSkills> _skills = new List<LedgerWorkersListSkills>();
}
