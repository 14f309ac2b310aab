// The House scene, which no scene file holds here: its objects made in code when the game loads "Scenes/House",
// bare objects with the game's components under one inactive root, their serialized references filled by the
// stand-in's generic routine (SerializedFields.WireReferences). The order is the order they wake in: UIManager,
// RoomManager and ExteriorWallManager reach GameManager.AssetManager in Awake; EffectsManager reads its SaveManager.
using System;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class HouseScene
{
    public static GameObject Build()
    {
        var root = Add(null, "House");
        foreach (var name in new[] { "Main Camera", "Background Camera", "Sky Camera" })
            Add(root, name, typeof(Camera)).tag = name == "Main Camera" ? "MainCamera" : "Untagged";
        foreach (var name in new[] { "TopUIPanelCanvas", "InfoModeCanvas", "TimePanelCanvas", "ConstructionUICanvas" })
            Add(root, name, typeof(RectTransform), typeof(Canvas));
        Add(root.transform.Find("TimePanelCanvas").gameObject, "TimePanel", typeof(RectTransform), typeof(TimePanel));

        var ui = Add(root, "UIManager", typeof(UIManager), typeof(IconRegistry), typeof(RoomPopupManager));
        Add(ui, "MainMenuPanel", typeof(RectTransform), typeof(MainMenuPanel));
        Add(Add(root, "RoomManager", typeof(RoomManager), typeof(ExteriorWallManager), typeof(Grid)), "Backgrounds"); // its Tilemaps lie under its Grid
        var gameManager = Add(root, "GameManager", typeof(GameManager), typeof(QuestManager), typeof(SaveManager), typeof(AutosaveManager), typeof(DatabaseConverter)).GetComponent<GameManager>();
        gameManager.normalConfig = Asset<GameConfiguration>("Configuration/Normal");
        gameManager.easyConfig = Asset<GameConfiguration>("Configuration/Easy");
        gameManager.veteranConfig = Asset<GameConfiguration>("Configuration/Veteran");
        foreach (var type in new[] { typeof(HouseSceneManager), typeof(ConstructionManager), typeof(WorkerAssignmentManager), typeof(GameSettings),
                     typeof(TutorialManager), typeof(InfoModeManager), typeof(InputManager), typeof(DayCycleManager), typeof(ObjectSelector),
                     typeof(PlatformManager), typeof(LuaCommands), typeof(LuaConsole), typeof(EventSystem) })
            Add(root, type.Name, type);
        root.transform.Find("DayCycleManager").GetComponent<DayCycleManager>().data = Asset<DayCycleData>("Configuration/DayCycle");
        root.transform.Find("TutorialManager").gameObject.AddComponent<TutorialGraphicManager>();
        root.transform.Find("TutorialManager").GetComponent<TutorialManager>().tutorialEnabled = true;
        var dialogue = Add(root, "Dialogue Manager", typeof(DialogueSystemController), typeof(DialogueSystemEvents), typeof(NotificationDialogue));
        Add(dialogue, "EventDialogueUI", typeof(RectTransform), typeof(EventDialogueUI));
        Add(root, "EffectsManager", typeof(EffectsManager));

        SerializedFields.WireReferences(root);

        // What the scene holds beyond its references and the components its code asks for: children found by name, the
        // prefabs whose children the code reaches, the lists that the code indexes (wired in turn), and the panels that
        // start hidden (each one activates itself when shown).
        Add(root.GetComponentInChildren<AlchemyBackground>(true).gameObject, "AlchemyCamera", typeof(Camera));
        root.GetComponentInChildren<LedgerWorkersPanel>(true).elementPrefab = Asset<GameObject>("UI/LedgerWorkersListElement");
        root.GetComponentInChildren<RoomManager>(true).roomBeingBuiltBackgroundSprite = "RoomBeingBuilt";
        foreach (var (owner, field, type) in PrefabComponents)
            ((GameObject)owner.GetField(field).GetValue(root.GetComponentInChildren(owner, true))).AddComponent(type);
        root.GetComponentInChildren<ConstructionStatusPanel>(true).elementPrefab = new AssetReference("UI/ConstructionStatusElement");
        foreach (var (owner, field, count) in ListedChildren)
            FillList(root.GetComponentInChildren(owner, true), field, count);
        SerializedFields.WireReferences(root);
        foreach (var type in new[] { typeof(ConstructionStatusPanel), typeof(RoomContentPicker), typeof(LedgerPanel) })
            root.GetComponentInChildren(type, true).gameObject.SetActive(false);
        return root;
    }

    // The lists of components that the code indexes: (the list's owner, the list, how many bare children it holds).
    static readonly (Type, string, int)[] ListedChildren =
    {
        (typeof(LedgerWorkersPanel), "Toggles", 2),
        (typeof(LedgerPanel), "Toggles", 8),
    };

    // The components that prefabs referenced by the scene hold beyond what the code visibly asks of them: (the prefab's
    // owner, its field, the component).
    static readonly (Type, string, Type)[] PrefabComponents =
    {
        (typeof(RoomResizeHandle), "removeButtonPrefab", typeof(SpriteButton)),
        (typeof(RoomPopupManager), "buttonPrefab", typeof(SpriteButton)),
    };

    static void FillList(Component owner, string field, int count)
    {
        var list = (System.Collections.IList)owner.GetType().GetField(field).GetValue(owner);
        var type = list.GetType().GetGenericArguments()[0];
        for (int i = 0; i < count; i++)
            list.Add(Add(owner.gameObject, field + i, typeof(RectTransform), type).GetComponent(type));
    }

    // An asset that the scene refers to.
    static T Asset<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

    // A bare object holding the given components; a root is made inactive, so that nothing under it wakes before its scene is activated.
    public static GameObject Add(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        if (parent == null)
            go.SetActive(false);
        else
            go.transform.SetParent(parent.transform, false);
        foreach (var type in components)
            go.AddComponent(type);
        return go;
    }
}
