// Stand-in for the Pixel Crushers Dialogue System's DialogueSystemEvents: UnityEvents that the Dialogue Manager raises (quest state changes).
using System;
using UnityEngine;
using UnityEngine.Events;

namespace PixelCrushers.DialogueSystem
{
    [Serializable]
    public class StringEvent : UnityEvent<string>
    {
    }

    public class DialogueSystemEvents : MonoBehaviour
    {
        [Serializable]
        public class QuestEvents
        {
            // Raised with the quest's name when QuestLog.SetQuestState changes a quest.
            public StringEvent onQuestStateChange = new StringEvent();
        }

        public QuestEvents questEvents = new QuestEvents();
    }
}
