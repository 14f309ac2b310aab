/*
 * Shows and hides a tooltip panel for one worker trait. Show looks the trait up in the
 * DatabaseSystem's trait map, then fills a localized title and a tooltip whose placeholders take
 * the trait's two values. It then moves the panel beside the given position and activates it.
 */
using TMPro;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using static Database;

public class LedgerWorkerHoverTrait : MonoBehaviour
{
    public RectTransform rect;
    public TextMeshProUGUI hoverTitle;
    public TextMeshProUGUI hoverContent;

    /// <summary>
    /// Horizontal shift from the caller's position, so the panel sits 30 units to the right of the
    /// hovered element.
    /// </summary>
    private Vector2 hoverOffset = new Vector2(30f, 0f);

    public void Show(WorkerTrait trait, Vector2 position)
    {
        EntityManager dstManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        DatabaseSystem existingSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>();
        NativeHashMap<int, WorkerTraitData> workerTraitLookup = existingSystem.workerTraitLookup;
        WorkerTraitData data = WorkerTraits.GetData(trait, in workerTraitLookup);
        hoverTitle.SetText(Localize.GetText("Trait/" + trait.ToString() + "/Name"));
        hoverContent.SetText(Localize.FormatText("Trait/" + trait.ToString() + "/Tooltip", data.Value1, data.Value2));

        // Only x follows the caller; y and z keep the panel's current placement.
        Vector3 pos = rect.position;
        pos.x = position.x + hoverOffset.x;
        rect.position = pos;

        this.gameObject.SetActive(true);
    }

    public void Hide()
    {
        this.gameObject.SetActive(false);
    }

    public void Initialize()
    {
        
    }
}
