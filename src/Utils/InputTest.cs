/*
 * Input System callbacks that log move and zoom values with their phase. On a performed spawn
 * action they create an entity carrying a MonoPrefab asset id of "PrefabSprite" and a Translation
 * component.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Entities;

public class InputTest : MonoBehaviour
{
    private Camera _camera;
    private byte[] _saveData;

    private void Awake()
    {
        _camera = Camera.main;
    }

    public void OnMove(InputAction.CallbackContext ctx)
    {
        Debug.Log("MOVE " + ctx.ReadValue<Vector2>() + " " + ctx.phase);
    }

    public void OnZoom(InputAction.CallbackContext ctx)
    {
        Debug.Log("ZOOM " + ctx.ReadValue<float>() + " " + ctx.phase);
    }

    public void OnSpawnSprite(InputAction.CallbackContext ctx)
    {
        // Only the performed phase spawns, so the started and canceled callbacks of the same
        // action create nothing.
        if (ctx.performed)
        {
            Debug.Log("*** SPAWN");
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            Entity e = entityManager.CreateEntity();
            entityManager.AddComponentData(e, new MonoPrefab() { AssetId = "PrefabSprite" });
            entityManager.AddComponent<Unity.Transforms.Translation>(e);
        }
    }
}
