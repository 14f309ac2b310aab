/*
 * Turns an active random-event entity into a reminder row. SetEvent reads the event's
 * ActiveRandomEvent data from the default world and builds the newspaper content that it hands to
 * the attached NewspaperIcon. It also shows the event's localized name and hooks the Tooltip so
 * that hovering shows the lead article.
 */
using System;
using TMPro;
using Unity.Entities;
using UnityEngine;

public partial class EventReminder : MonoBehaviour
{
    public TextMeshProUGUI description;
    public Guid EventId { get; set; }

    public NewspaperIcon newspaperIcon;
    
    private Entity _eventEntity;
    private NewspaperContent _content;
    
    /// <summary>
    /// eventEntity must carry ActiveRandomEvent and the object must have a Tooltip. Wildcard
    /// newspaper keys are resolved to concrete keys here, once per call.
    /// </summary>
    public void SetEvent(Entity eventEntity, float startTime)
    {
        _eventEntity = eventEntity;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        ActiveRandomEvent activeEvent = entityManager.GetComponentData<ActiveRandomEvent>(eventEntity);

        // Set id.
        EventId = activeEvent.Id;
        
        // Set newspaper.
        _content = new NewspaperContent(startTime,
            activeEvent.NewspaperLeadKey.ToString(),
            activeEvent.NewspaperLeftColumnKey.ToString(),
            activeEvent.NewspaperRightColumnKey.ToString())
        {
            EventId = activeEvent.Id,
        };
        newspaperIcon.content = _content;

        // Set description.
        Database.RandomEvent randomEvent = Database.GetItem<Database.RandomEvent>(activeEvent.Id);
        description.text = randomEvent.LocalizedName;

        Tooltip tooltip = GetComponent<Tooltip>();
        tooltip.OnHover = UpdateTooltip;
    }

    /// <summary>
    /// Reads newspaperIcon.content at hover time, so it follows whatever content the icon holds at
    /// that moment.
    /// </summary>
    private void UpdateTooltip(Tooltip tooltip)
    {
        // The reminder's tooltip tells the event's story: the lead article of its newspaper.
        tooltip.SetText(Localize.GetText(newspaperIcon.content.LeadTextKey), description.text, TextAlignmentOptions.Center);
    }
}
