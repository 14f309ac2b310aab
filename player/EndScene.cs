// The End Scene, which no scene file holds here: its objects made in code when the game loads "Scenes/End Scene" (the
// throne room that UIManager.StartEndScene loads over the House scene), under one inactive root, their serialized
// references filled by the stand-in's generic routine as the House scene's are.
using UnityEngine;

public static class EndScene
{
    public static GameObject Build()
    {
        var root = HouseScene.Add(null, "End Scene");
        HouseScene.Add(root, "EndSceneManager", typeof(EndSceneManager));
        SerializedFields.WireReferences(root);
        return root;
    }
}
