/*
 * Shows a popup above a room entity with the room's localized name and its content tooltip text.
 * UpdatePosition places the popup from the entity's Translation, raised by the height in its
 * ConstructionData and shifted by WorldOffset. UpdateContents fills the title and content only on
 * its first call, then sets _isInitialized so that later calls return at once.
 */
using TMPro;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

public class GenericRoomContentPopup : EntityUIPanel, IHideable
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI content;
    public bool showInstanceId;

    private bool _isInitialized;


    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);
    }

    public override void Hide()
    {
        base.Hide();
        // Clears the target object only after the base panel has hidden.
        _targetObject = null;
    }

    public override void UpdatePosition()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var position = manager.GetComponentData<Translation>(Entity);
        var constructionData = manager.GetComponentData<ConstructionData>(Entity);
        
        // The anchor is the top edge of the room at z 0; for example, a room at y 3 with Size.y 2
        // anchors at y 5, plus WorldOffset.
        Vector3 worldPos = new Vector3(position.Value.x, position.Value.y + constructionData.Size.y, 0) + (Vector3)WorldOffset;
        var rectTransform = (RectTransform) transform;
        rectTransform.anchoredPosition = UIHelpers.CalculateWorldTooltipPosition(worldPos, rectTransform);
    }

    public override void UpdateContents(EntityManager manager)
    {
        // The text is built once; nothing in this class resets the flag, so later calls keep the
        // first title and content.
        if (_isInitialized) return;
        
        var prefabInfo = manager.GetComponentData<EntityPrefab>(Entity);

        var text = Localize.GetText(prefabInfo.PrefabName.ToString() + "/Name");
        // The instance number is appended only when the inspector flag is on and the entity has a
        // PrefabInstanceId, giving a title such as "Name 7".
        if (showInstanceId && manager.HasComponent<PrefabInstanceId>(Entity))
        {
            var instanceId = manager.GetComponentData<PrefabInstanceId>(Entity).Id;
            text += $" {instanceId}";
        }

        title.text = text;

        content.text = GameManager.ConstructionManager.GetRoomContentTooltip(prefabInfo.PrefabName.ToString());

        _isInitialized = true;
    }
}
