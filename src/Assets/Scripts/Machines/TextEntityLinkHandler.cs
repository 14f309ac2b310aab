/*
 * Handles a click on a TextMeshPro text by finding the link under the pointer and reading its ID
 * as "index:version". If that entity still exists and has a Translation, the UI manager's target
 * camera moves to it; any other click does nothing.
 */
using System.Text.RegularExpressions;
using TMPro;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;

// Clicking a text's entity link (made by Utils.Linkify: <link="index:version">) takes the camera to that entity.
public class TextEntityLinkHandler : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// The pattern is anchored, so the whole ID must be two digit runs joined by a colon: "42:3"
    /// gives Index 42 and Version 3.
    /// </summary>
    private static readonly Regex EntityLink = new Regex("^(\\d+):(\\d+)$");

    public void OnPointerClick(PointerEventData eventData)
    {
        var text = GetComponent<TMP_Text>();
        if (text == null || string.IsNullOrEmpty(text.text))
        {
            return;
        }

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var linkIndex = TMP_TextUtilities.FindIntersectingLink(text, eventData.position, eventData.pressEventCamera);
        if (linkIndex < 0)
        {
            return;
        }

        var match = EntityLink.Match(text.textInfo.linkInfo[linkIndex].GetLinkID());
        if (match.Success)
        {
            var entity = new Entity { Index = int.Parse(match.Groups[1].Value), Version = int.Parse(match.Groups[2].Value) };
            // Exists compares the version too, so a link to a destroyed entity whose index was
            // reused is ignored.
            if (manager.Exists(entity) && manager.HasComponent<Translation>(entity))
            {
                GameManager.UIManager.targetCamera.MoveToEntity(entity, Camera.main.orthographicSize, 0.5f);
                return;
            }
        }
    }
}
