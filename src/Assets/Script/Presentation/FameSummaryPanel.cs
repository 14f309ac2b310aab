/*
 * Builds the fame breakdown panel for one potion category, which opens with Show(category) and
 * closes with Hide(). UpdateContent gathers fame sources from entity data into per-customer-group
 * lists of FameGroup entries: room stat modifiers, FameEntry records, VIP status, department size
 * and market segment leadership. A Guid.Empty list holds entries shared by every group.
 * AddGroupText writes each major group's sorted lines and returns that group's total.
 * UpdateContent averages those totals, adds trait and room bonuses, clamps the result to 0–100 and
 * fills the title, summary and detail texts. AddGroupText reads the category and market buffer
 * that UpdateContent stores in fields, so it depends on UpdateContent having set them first.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using TMPro;
using Unity.Collections;

public class FameSummaryPanel : MonoUIPanel, IHideable
{
	public bool IsVisible { get; private set; }
	
	public TextMeshProUGUI title;
	public TextMeshProUGUI summaryText;
	public TextMeshProUGUI detailText;
	public TextMeshProUGUI tooltipText;
	
	/// <summary>
	/// One line of the breakdown. Fame is a percentage shown truncated to int, and TimeRemaining
	/// stays 0 for sales entries, so they show no duration.
	/// </summary>
	private class FameGroup
	{
		public FameType Type;
		public float Fame;
		public string DescriptionKey;
		public Guid ItemId;
		public float TimeRemaining;
	}
	
	private PotionCategory _category;
	/// <summary>
	/// Refetched on every UpdateContent and read only by AddGroupText during that same call.
	/// </summary>
	private DynamicBuffer<MarketSegmentLeader> _marketBuffer;
	
	public void Show(PotionCategory category)
	{
		// The sound plays before the guard, so it is heard even when the call returns early
		// because the panel is already open or still fading.
		AudioManager.PlayAudio("fame_tracker_open", gameObject);
		
		if (IsVisible || GetComponent<PanelFader>().IsFading)
			return;

		Show();
		
		// Must be set before UpdateContent, which builds every line for this category.
		_category = category;
		
		IsVisible = true;
		GetComponent<PanelFader>().Show(true);
		
		UpdateContent();
	}
	
	public override void Hide()
	{
		// As in Show, the sound plays even when the panel is already hidden.
		AudioManager.PlayAudio("fame_tracker_close", gameObject);
		
		if (!IsVisible)
			return;

		base.Hide();
		
		IsVisible = false;

		GetComponent<PanelFader>().Show(false);
	}
	
	public void UpdateContent()
	{
		Database.GetItems<Database.CustomerGroup>();

		// Keyed by major customer group id, and Dictionary.Add throws if majorGroups lists an id
		// twice. The Guid.Empty key collects entries that AddGroupText appends to every group.
		var groups = new Dictionary<Guid, List<FameGroup>>();
		
		var customerGroups = Database.GetCustomerGroupsForPotionCategory(_category);
		
		foreach (var id in customerGroups.majorGroups)
			groups.Add(id, new List<FameGroup>());
		
		groups.Add(Guid.Empty, new List<FameGroup>());
		
		var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		var items = new List<FameGroup>();
		
		// Get stat upgrades
		var roomStatModifierSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>();

		// Holds the prefab ids already counted, so a non-stackable fame modifier is listed once
		// per prefab while stackable ones are listed for every entity. For example, three entities
		// of one prefab with a non-stackable +5 give a single +5 line.
		var added = new Unity.Collections.NativeHashSet<Guid>(64, Allocator.Temp);
		
		var query = roomStatModifierSystem.roomStatModifierQuery;
		var entities = query.ToEntityArray(Allocator.Temp);

		foreach (var entity in entities)
		{
			var entityPrefab = entityManager.GetComponentData<EntityPrefab>(entity);
			var statBuffer = entityManager.GetBuffer<RoomContent.StatModifier>(entity);
			foreach (var modifier in statBuffer)
			{
				if (modifier.Stat == StatType.Fame)
				{
					if (modifier.IsStackable || !added.Contains(entityPrefab.Id))
					{
						// Room modifiers go to the general items list, which appears in the
						// summary and is added once to the overall value rather than to each
						// group.
						items.Add(new FameGroup()
						{
							Type = FameType.Other,
							Fame = modifier.Value,
							DescriptionKey = $"{entityPrefab.PrefabName}/Name",
						});
						added.Add(entityPrefab.Id);
					}
				}
			}
		}
		
		added.Dispose();
		entities.Dispose();
		
		// Cap on one group's combined sales entry: the configured maximum plus the total Gossiper
		// trait value, e.g. 20 + 5 = 25.
		float maxSalesFame = GameManager.Config.fame.maxRecentSalesFame;
		WorkerTraits.GetTotalValues(WorkerTrait.Gossiper, out float maxModifier, out _);
		maxSalesFame += maxModifier;
		
		// Market segment leaders
		var departmentSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<Departments.UpdateDepartments>();
		var query2 = departmentSystem.segmentLeaderQuery;
		// GetSingletonEntity needs exactly one entity to match the query. The buffer is kept in a
		// field for AddGroupText.
		_marketBuffer = entityManager.GetBuffer<MarketSegmentLeader>(query2.GetSingletonEntity());
		
		// Sales fame
		var buffer = entityManager.GetBuffer<FameEntry>(GameManager.Instance.GetGameStateEntity());

		foreach (var saleEntry in buffer)
		{
			// Entries for customer groups outside this category's major groups are dropped, and
			// entries with Guid.Empty land in the shared list.
			if (!groups.ContainsKey(saleEntry.CustomerGroupId))
				continue;
			
			var cgItems = groups[saleEntry.CustomerGroupId];
			bool isGrouped = false;
			
			// All Sales entries of one group merge into its first Sales item, capped after each
			// addition. With a cap of 25, values 15 and 20 give 15 and then 25. The merged item
			// keeps the description key of the first entry.
			foreach (var cgItem in cgItems)
			{
				if (saleEntry.Type == FameType.Sales && cgItem.Type == saleEntry.Type)
				{
					cgItem.Fame += saleEntry.Value;
					cgItem.Fame = Mathf.Min(cgItem.Fame, maxSalesFame); // Limit of sales bonus
					isGrouped = true;
					break;
				}
			}
			
			if (!isGrouped)
			{
				float fame = saleEntry.Value;
					
				var newItem = new FameGroup()
				{
					Type = saleEntry.Type,
					Fame = fame,
					ItemId = saleEntry.ItemId,
				};
					
				// Non-sales entries keep their own line and their remaining time for the duration
				// suffix.
				if (saleEntry.Type == FameType.Sales)
					newItem.Fame = Mathf.Min(fame, maxSalesFame); // Limit of sales bonus
				else
					newItem.TimeRemaining = saleEntry.TimeRemaining;

				newItem.DescriptionKey = saleEntry.ReasonTextKey.ToString();
				cgItems.Add(newItem);
			}
		}

		var segment = Localize.FormatText("UI/MarketSegment", _category.GetLocalizedName());
		
		var updateFameSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateFame>();

		foreach (var groupId in groups.Keys)
		{
			if (groupId == Guid.Empty)
				continue;
			
			var groupName = Database.GetItem<Database.CustomerGroup>(groupId).Name;
			// Positive VIP fame adds a status line whose key uses cap minus one, e.g. cap 2 gives
			// Status1. Its position in the list is later replaced by the sort in AddGroupText.
			var fame = updateFameSystem.GetVIPFame(groupId, out var cap);
			
			if (fame > 0f)
			{
				var key = $"Ledger/Factions/Status{cap - 1}";
				groups[groupId].Insert(0, new FameGroup() { Type = FameType.Other, Fame = fame, DescriptionKey = key });
			}
		}
		
		// Department size fame
		string departmentText = "";
		
		var departments = entityManager.GetBuffer<Department>(GameState.GetPlayerEntity(0));
		int departmentSize = 0;
		
		int departmentIndex = Departments.FindDepartmentIndex(_category, departments);
		
		if (departmentIndex != -1)
		{
			departmentSize = departments[departmentIndex].Size;
		}
		
		var categoryEmoji = _category.GetIconText();
			
		// Each size text shows the bonus for the current size and the potion count needed for the
		// next one. Size 5 has no next step, and any size outside 0–5 leaves the text empty.
		if(departmentSize == 0)
			departmentText = Localize.FormatText("Department/SizeInfo/0", GameManager.Config.fame.smallDepartmentMinPotions, categoryEmoji);
		if(departmentSize == 1)
			departmentText = Localize.FormatText("Department/SizeInfo/1", GameManager.Config.fame.smallDepartmentFameBonus, GameManager.Config.fame.mediumDepartmentMinPotions, categoryEmoji);
		if(departmentSize == 2)
			departmentText = Localize.FormatText("Department/SizeInfo/2", GameManager.Config.fame.mediumDepartmentFameBonus, GameManager.Config.fame.largeDepartmentMinPotions, categoryEmoji);
		if(departmentSize == 3)
			departmentText = Localize.FormatText("Department/SizeInfo/3", GameManager.Config.fame.largeDepartmentFameBonus, GameManager.Config.fame.grandDepartmentMinPotions, categoryEmoji);
		if(departmentSize == 4)
			departmentText = Localize.FormatText("Department/SizeInfo/4", GameManager.Config.fame.grandDepartmentFameBonus, GameManager.Config.fame.royalDepartmentMinPotions, categoryEmoji);
		if(departmentSize == 5)
			departmentText = Localize.FormatText("Department/SizeInfo/5", GameManager.Config.fame.royalDepartmentFameBonus);
		
		if (departmentSize > 0)
		{
			string prefix = "";
	
			// One full star sprite per department size, e.g. size 3 puts three stars before the
			// text.
			for (var i = 0; i < departmentSize; i++)
				prefix += "<sprite name=\"StarFull\">";
				
			prefix += " ";
				
			departmentText = prefix + departmentText;
			
			var basicFameBonus = Departments.GetFameBonus(_category, out var collectionItemFame);
			var sizeKey = Departments.GetSizeKey(departmentSize);

			// Add to each group
			foreach (var groupId in groups.Keys)
			{
				if (groupId == Guid.Empty)
					continue;
				
				// When collection items contribute fame, that part is taken off the department
				// line, e.g. a bonus of 15 with 5 from collection items shows 10.
				if (collectionItemFame > 0)
				{
					groups[groupId].Insert(0, new FameGroup() { Type = FameType.Department, Fame = basicFameBonus - collectionItemFame, DescriptionKey = sizeKey });
				}
				else			
				{
					groups[groupId].Insert(0, new FameGroup() { Type = FameType.Department, Fame = basicFameBonus, DescriptionKey = sizeKey });
				}
			}
		}
		
		var generalBuilder = new StringBuilder();

		float total = 0f;
		
		// The shared room modifier lines are listed under the summary, and their sum is added to
		// the final value.
		foreach (var item in items)
		{
			generalBuilder.AppendFormat("<color=#3d5727>   + {0} {1}{2}</color>\n", Localize.GetText(item.DescriptionKey), (int)item.Fame, Localize.GetPercentSign());
			total += item.Fame;
		}
		
		title.text = segment + "\n<size=24>" + departmentText + "</size>";
			
		var builder = new StringBuilder();
		
		builder.Append(Localize.GetText("FameSummary/MajorHeader"));
		builder.Append("\n\n");

		var clientGroupBuffer = entityManager.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity());
	
		float avgFame = 0f;
		int dailyCustomers = 0;
		
		// AddGroupText returns each group's total. dailyCustomers takes only the first ClientGroup
		// record that matches each group.
		foreach (var groupId in customerGroups.majorGroups)
		{
			avgFame += AddGroupText(groups, builder, groupId);
			
			foreach (var customerGroup in clientGroupBuffer)
			{
				if (customerGroup.CustomerGroupId == groupId)
				{
					dailyCustomers += customerGroup.NumDailyCustomers;
					break;
				}
			}
		}
		
		builder.Append("\n");
		// Turns the summed group totals into an average before the trait and room bonuses are
		// added, e.g. totals 30 and 50 give 40.
		avgFame /= customerGroups.majorGroups.Count;
		
		string famousText = "";
		WorkerTraits.GetTotalValues(WorkerTrait.Famous, out var famousFame, out _);
		
		if(famousFame > 0)
		{
			famousText = $"<color=#3d5727>   + {Localize.GetText("Trait/Famous/Name")} {(int)famousFame}{Localize.GetPercentSign()}</color>";
			avgFame += famousFame;
		}
		
		WorkerTraits.GetTotalValues(WorkerTrait.Influencer, out var influencerFame, out _);

		string influencerText = "";
		if (influencerFame > 0)
		{
			influencerText = $"<color=#3d5727>   + {Localize.GetText("Trait/Influencer/Name")} {(int)influencerFame}{Localize.GetPercentSign()}</color>";
			avgFame += influencerFame;
		}
		
		avgFame += total;
		// Each bonus is added only when positive, and the result is clamped. For example, an
		// average of 40 + Famous 5 + Influencer 10 + room modifiers 60 = 115 shows as 100.
		avgFame = Mathf.Clamp(avgFame, 0f, 100f);
		
		var summarySB = new StringBuilder();
		
		summarySB.Append(Localize.FormatText("FameSummary/Total", Utils.RoundToInt(avgFame)));
		summarySB.Append("\n");
		summarySB.Append(Localize.FormatText("FameSummary/DailyCustomers", dailyCustomers));
		
		// The trait and room modifier lines share one smaller text size, which closes after the
		// last of them.
		summarySB.Append("<size=20>");
		if (famousFame > 0f)
			summarySB.Append("\n" + famousText);
		
		if (influencerFame > 0f)
			summarySB.Append("\n" + influencerText);
		
		if (generalBuilder.Length > 0)
			summarySB.Append("\n" + generalBuilder);
		
		summarySB.Append("</size>");
		
		summaryText.text = summarySB.ToString();
		
		detailText.text = builder.ToString();
		tooltipText.text = Localize.GetText("UI/FameTracker/Segment/Tooltip");
	}
	
	private float AddGroupText(Dictionary<Guid, List<FameGroup>> fameGroups, StringBuilder builder, Guid groupId)
	{
		// AddRange appends the shared Guid.Empty entries to this group's own list in place, so the
		// same FameGroup objects appear under every group.
		var items = fameGroups[groupId];
		items.AddRange(fameGroups[Guid.Empty]);
		
		// Sorted by Fame in descending order, so the largest contributions are listed first.
		items.Sort((FameGroup a, FameGroup b) => b.Fame.CompareTo(a.Fame));
		
		float avgFame = 0f;

		foreach (var item in items)
			avgFame += item.Fame;
		
		var custGroup = Database.GetItem<Database.CustomerGroup>(groupId);
		
		var segBuilder = new StringBuilder();

		// Each segment leadership held by player 0 in the group's first potion category adds the
		// configured leader bonus to this group's total. PotionCategories needs at least one entry
		// for the [0] index.
		foreach (var segment in _marketBuffer)
		{
			if (segment.Segment.Category == custGroup.PotionCategories[0] && segment.Player == GameState.GetPlayerEntity(0))
			{
				string text = Localize.FormatText("FameSummary/MarketLeader", segment.Segment.GetLocalizedName());
				string value = $"+{(int)GameManager.Config.fame.segmentLeaderFameBonus}{Localize.GetPercentSign()}";
				
				segBuilder.Append("   <color=#3d5727>+ " + text + " " + value + "</color>\n");
				avgFame += GameManager.Config.fame.segmentLeaderFameBonus;
			}
		}
		
		// The header shows the total truncated to int, while the float value is returned for
		// averaging.
		builder.Append(Localize.FormatText("FameSummary/GroupTotal", custGroup.LocalizedName, (int)avgFame));
		builder.Append("\n");
		builder.Append(segBuilder);
		
		foreach (var item in items)
		{
			string typeText;
			if (item.Type == FameType.Other) {
				string _text = item.DescriptionKey;
				// Any trailing carriage return is trimmed from the key before lookup. A null key
				// stays null through the ?. operator.
				string _val = _text?.TrimEnd('\r');
				typeText = Localize.GetText(_val);
			}
			else if (item.Type == FameType.Department) {
				typeText = Localize.FormatText(item.DescriptionKey, _category.GetLocalizedName());
			}
			else if (item.Type == FameType.LaunchMarketing)
			{
				var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
				// Launch entries resolve their ItemId through the inventory database to a potion
				// entity, whose name goes into the text.
				Entity entity = Inventory.Database.GetUnit(item.ItemId).entity;
				Potion potion = entityManager.GetComponentData<Potion>(entity);
				typeText = Localize.FormatText("Rivals/PotionLaunch", potion.Name);
			}
			else
				typeText = Localize.GetText("FameType/" + item.Type.ToString());
			
			// The custom format prints the sign with the number, e.g. 12 as +12 and -5 as -5.
			string text = $"{typeText} {(int)item.Fame:+#;-#}{Localize.GetPercentSign()}";

			// The colour tag and leading marker follow the sign: zero and above are green with
			// '+', and below zero is red with '-'.
			var color = item.Fame >= 0 ? "<color=#3d5727>+" : "<color=#7a3828>-";

			// Only finite positive durations get the days/hours suffix. 0 (sales entries) and
			// infinity show none.
			if (item.TimeRemaining > 0f && item.TimeRemaining != float.PositiveInfinity)
			{
				var timeRemaining = GameTime.GetWorldTime(item.TimeRemaining);
				string duration = Localize.FormatText("UI/DurationDaysHours", timeRemaining.Day, timeRemaining.Hour);
				builder.Append("   " + color + " " + text + " (" + duration + ")</color>\n");
			}
			else
				builder.Append("   " + color + " " + text + "</color>\n");
		}
		
		builder.Append("\n");
			
		return avgFame;
	}
}
