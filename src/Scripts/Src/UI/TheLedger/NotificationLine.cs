/*
 * Renders one Notification as a rich-text line in a TextMeshPro label. SetNotification builds the
 * body either from a content-list entity's text entries and placeholders or from the
 * notification's own text key and fixed placeholders. It then wraps the body with a sprite, font
 * and color chosen by priority. The notification is kept in Notification so panels can find lines
 * by id and rebuild them. BuildContentListText is static, so it can be called without a line
 * instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using Unity.Entities;
using PixelCrushers.DialogueSystem;


public class NotificationLine : MonoBehaviour
{
    public TextMeshProUGUI notificationText;

    public Notification Notification { get; set; }
    public void SetNotification( Notification n )
    {
        Notification = n;
        string text;

        if (n.ContentList != Entity.Null)
        {
            text = BuildContentListText(n.ContentList);
        }
        else
        {
            text = BuildText(n);
        }
        
        string warningIcon, colorCode, font;

        // Important and High get bold text and warning sprites; every other priority uses the
        // regular font and a bullet sprite.
        if (n.Priority == NotificationPriority.Important)
        {
            warningIcon = "YellowWarning";
            colorCode = "282829";
            font = Localize.GetFontName("Default Bold");
        }
        else if (n.Priority == NotificationPriority.High)
        {
            warningIcon = "RedWarning";
            colorCode = "7a2b24";
            font = Localize.GetFontName("Default Bold");
        }
        else
        {
            colorCode = "626160";
            warningIcon = "GreyBullet";
            font = Localize.GetFontName("Default");
        }
        
        // The indent tag starts the text, wrapped lines included, 28px in, past the leading
        // sprite.
        text = "<sprite name=\""+warningIcon+"\">" 
               + "<font=\"" + font +"\">" 
               + "<indent=28px><color=#"+colorCode+">" + text
               + "</indent></font></color>";
        notificationText.text = text;
    }
    
    private string BuildText(Notification n)
    {
        // Only the placeholders present in the localized text change. {npc} and {research} are
        // replaced only when their source is set, while {item} and {value} are always replaced.
        string str = Localize.GetText(n.TextKey.ToString());

        if (n.NPC != Entity.Null)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            str = str.Replace("{npc}", Utils.Linkify(GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(n.NPC), n.NPC));
        }
        
        if (n.ResearchId != Guid.Empty)
        {
            Database.ResearchItem researchItem = Database.GetItem<Database.ResearchItem>(n.ResearchId);
            str = str.Replace("{research}", researchItem.LocalizedName);
        }
        
        str = str.Replace("{item}", n.Item.GetDescription(true));
        str = str.Replace("{value}", n.Value1.ToString());

        if (n.LocalizedKey0.Length > 0)
        {
            // A known key is localized; otherwise the key text is inserted as is. The same rule
            // applies to {1} below.
            string locKey = n.LocalizedKey0.ToString();
            if (Localize.ContainsKey(locKey))
            {
                str = str.Replace("{0}", Localize.GetText(locKey));
            }
            else
            {
                str = str.Replace("{0}", locKey);
            }
        }

        if (n.LocalizedKey1.Length > 0)
        {
            string locKey = n.LocalizedKey1.ToString();
            if (Localize.ContainsKey(locKey))
            {
                str = str.Replace("{1}", Localize.GetText(locKey));
            }
            else
            {
                str = str.Replace("{1}", locKey);
            }
        }
        
        // After {eventName}, every remaining {name} is replaced with the Dialogue System Lua
        // variable of that name. The lazy match takes the shortest braces, so "{a} and {b}" yields
        // two lookups. This pass runs only for notifications tied to an event.
        if(!n.CurrentEvent.IsEmpty)
        {
            Database.RandomEvent randomEvent = Database.GetItem<Database.RandomEvent>(n.CurrentEvent.ToString());
            str = str.Replace("{eventName}", randomEvent.LocalizedName);
            
            str = new System.Text.RegularExpressions.Regex(@"\{(.*?)\}").
                Replace(str,
                    m => DialogueLua.GetVariable(m.Groups[1].Value).AsString);
        }
        
        return str;
    }

    /// <summary>
    /// Builds a table of placeholders, wrapping those linked to an entity with Utils.Linkify. Each
    /// text entry from startIndex onward is localized if known, expanded and joined with single
    /// spaces. A startIndex at or past the end gives an empty string, and duplicate placeholder
    /// keys make Dictionary.Add throw.
    /// </summary>
    public static string BuildContentListText(Entity content, int startIndex=0)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        DynamicBuffer<NotificationTextEntry> textEntries = manager.GetBuffer<NotificationTextEntry>(content);
        DynamicBuffer<NotificationTextEntry.Placeholder> placeholders = manager.GetBuffer<NotificationTextEntry.Placeholder>(content);
        List<string> allText = new List<string>();
        Dictionary<string, string> allPlaceholders = new Dictionary<string, string>();

        foreach (NotificationTextEntry.Placeholder placeholder in placeholders)
        {
            if (placeholder.LinkedEntity != Entity.Null)
            {
                allPlaceholders.Add(placeholder.Key.ToString(), Utils.Linkify(placeholder.Value.ToString(), placeholder.LinkedEntity));
            }
            else
            {
                allPlaceholders.Add(placeholder.Key.ToString(), placeholder.Value.ToString());
            }
        }

        for (int i = startIndex; i < textEntries.Length; i++)
        {
            NotificationTextEntry entry = textEntries[i];
            string text;
            string str = entry.TextKey.ToString();
        
            if (Localize.ContainsKey(str))
            {
                text = Localize.GetText(str);
            }
            else
            {
                text = str;
            }
            
            text = Utils.ExpandVariables(text, allPlaceholders);
            
            allText.Add(text);
        }

        return string.Join(" ", allText);
    }
}
