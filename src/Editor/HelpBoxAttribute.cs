/*
 * Marks a serialized field so that an editor drawer can show a help box with the given text and
 * message type.
 */
using UnityEngine;

public class HelpBoxAttribute : PropertyAttribute
{
    public string text;
    public HelpBoxMessageType messageType;

    public HelpBoxAttribute(string text, HelpBoxMessageType messageType = HelpBoxMessageType.None)
    {
        this.text = text;
        this.messageType = messageType;
    }
}
