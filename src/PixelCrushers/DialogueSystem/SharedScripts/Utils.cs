/*
 * Text helpers for the game's UI: rounding, time formatting, brace placeholder expansion,
 * tooltips, entity links and quest recipient lookup. Both ExpandVariables overloads repeat passes
 * of localization, plural "{key:forms}" and plain "{key}" substitution until no brace remains or a
 * pass changes nothing, so placeholders produced by a substitution are expanded too.
 * ExpandTooltips and ExpandVariables call each other: tooltip text is expanded with values filled
 * in from an entity prefab.
 */
using Language.Lua;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PixelCrushers.DialogueSystem;

public class Utils
{
	public static int RoundToInt(float f)
	{
		// AwayFromZero makes 2.5 round to 3 and -2.5 to -3, where Math.Round's default would give
		// 2 and -2.
		return (int)Math.Round(f, MidpointRounding.AwayFromZero);
	}

	public static string TimeToDateString(float t)
	{
		WorldTime time = GameTime.GetWorldTime(t);
		// Day is shown one-based and hour and minute are zero-padded, so day 0 at 7:05 prints "Day
		// 1, 07:05".
		return string.Format("Day {0}, {1:D2}:{2:D2}", (int)(time.Day + 1), (int)time.Hour, (int)time.Minute);
	}

	public static string ExpandVariables(string text, Dictionary<string, string> values, bool noLocKeys = false)
	{
		while (text.Contains("{"))
		{
			string previous = text;
			if (!noLocKeys)
			{
				text = ExpandLocalizedText(text);
			}
			// Plural placeholders have a key with no colon, space or brace, then forms; an
			// unparsable or missing value counts as 0, so with n="3", "{n:apple}" becomes
			// Pluralize(3, "apple").
			text = new Regex(@"\{([^: }]*):([^ }]*)\}").Replace(text, delegate (Match m) {
				string v;
				values.TryGetValue(m.Groups[1].Value, out v);
				int num;
				int.TryParse(v, out num);
				return Localize.Pluralize(num, m.Groups[2].Value);
			});
			// The non-greedy match treats "{a}{b}" as two placeholders rather than one.
			text = new Regex(@"\{(.*?)\}").Replace(text, delegate (Match m) {
				string v;
				values.TryGetValue(m.Groups[1].Value, out v);
				return v;
			});
			// Ends the loop when a brace can never be resolved, which would otherwise repeat
			// forever.
			if (text == previous)
			{
				break;
			}
		}

		return text;
	}

	public static string ExpandVariables(string text, LuaTable data)
	{
		while (text.Contains("{"))
		{
			string previous = text;
			text = new Regex(@"\{([^: }]*):([^ }]*)\}").Replace(text, delegate (Match m) {

				// A missing key replaces the whole placeholder with the bare key name, dropping
				// braces and forms.
				if (!data.ContainsKey(new LuaString(m.Groups[1].Value)))
				{
					return m.Groups[1].Value;
				}

				// The Lua number is truncated to int before choosing the plural form.
				int num = (int)(data.GetValue(m.Groups[1].Value) as LuaNumber).Number;
				return Localize.Pluralize(num, m.Groups[2].Value);
			});

			string potion = null;

			// PotionId holds a Guid string, resolved through the inventory database to an entity
			// whose Potion component supplies the name.
			if (data.ContainsKey(new LuaString("PotionId")))
			{
				string temp = (data.GetValue("PotionId") as LuaString).Text;
				InventoryDatabaseEntry invPotion = Inventory.Database.GetUnit(new Guid(temp));

				EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

				Potion potionData = entityManager.GetComponentData<Potion>(invPotion.entity);
				potion = potionData.Name.ToString();
			}
			// Without PotionId, potion stays null and string.Replace removes every "{Potion}".
			text = text.Replace("{Potion}", potion);

			// Tooltips and localization run before the generic pattern below, which would
			// otherwise turn their keys into bare text.
			text = ExpandTooltips(text);
			text = ExpandLocalizedText(text);

			text = new Regex(@"\{(.*?)\}").Replace(text, delegate (Match m) {
				if (data.ContainsKey(new LuaString(m.Groups[1].Value)))
				{
					LuaValue value = data.GetValue(m.Groups[1].Value);

					if (value is LuaNumber)
					{
						return ((int)(data.GetValue(m.Groups[1].Value) as LuaNumber).Number).ToString();
					}
					else if (value is LuaString)
					{
						return (value as LuaString).Text;
					}
				}

				// Missing keys and values that are neither number nor string become the key name.
				return m.Groups[1].Value;
			});
			if (text == previous)
			{
				break;
			}
		}

		return text;
	}

	public static string ExpandLocalizedText(string text)
	{
		text = new Regex(@"\{(.*?)\}").Replace(text, delegate (Match m) {
			if (Localize.ContainsKey(m.Groups[1].Value))
			{
				string group = m.Groups[1].Value;
				return Localize.GetText(group);
			}

			// Unknown keys are returned with their braces intact so later patterns can still
			// handle them.
			return m.Groups[0].Value;
		});

		return text;
	}

	public static string ExpandTooltips(string text)
	{
		Regex regex = new Regex(@"\{([^{}]*?)/Tooltip\}");
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		Dictionary<string, string> values = new Dictionary<string, string>();

		text = regex.Replace(text, delegate (Match m) {
			// The dictionary is reused across matches, so it is cleared to keep one prefab's
			// values out of the next tooltip.
			values.Clear();

			string prefabName = m.Groups[1].Value;

			string tempTooltip = Localize.GetText(prefabName + "/Tooltip");

			Entity prefab = EntityPrefabManager.GetPrefab(prefabName);

			GameManager.ConstructionManager.FillPrefabTooltipValues(prefab, values);

			text = ExpandVariables(tempTooltip, values);

			return ExpandLocalizedText(text);
		});

		return text;
	}

	public static string Linkify(string text, Entity entity)
	{
		// Index and version together identify one entity, e.g. index 12, version 3 gives "12:3".
		string link = string.Format("{0}:{1}", entity.Index, entity.Version);
		return "<style=link><link=\"" + link + "\">" + text + "</link></style>";
	}

	public static Actor FindActorForTemplateQuest(string quest)
	{
		DialogueDatabase database = DialogueManager.Instance.DatabaseManager.DefaultDatabase;

		string tier = DialogueLua.GetQuestField(quest, "Tier").AsString;
		string faction = DialogueLua.GetQuestField(quest, "Faction").AsString;
		string affiliation = DialogueLua.GetQuestField(quest, "Affiliation").AsString;

		// Actors are checked in database order; the first matching both Tier and Faction, or
		// Affiliation alone, wins, else a fixed fallback actor is returned.
		foreach (Actor actor in database.actors)
		{
			if (actor.LookupValue("Tier") == DialogueLua.GetQuestField(quest, "Tier").AsString)
			{
				if (actor.LookupValue("Faction") == DialogueLua.GetQuestField(quest, "Faction").AsString)
				{
					return actor;
				}
			}

			if (actor.LookupValue("Affiliation") == DialogueLua.GetQuestField(quest, "Affiliation").AsString)
			{
				return actor;
			}
		}

		return database.GetActor("Generic Delivery Recipient");
	}
}
