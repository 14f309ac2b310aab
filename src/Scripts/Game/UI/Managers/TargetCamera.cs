/*
 * MoveToPosition tweens one progress value from 0 to 1 and at each step sets the camera's zoom and
 * position by lerping from the values read when it was called; a new call kills the running tween
 * first. MoveToEntity reads the entity's Translation, adds the offsets and hands the point on.
 */
using DG.Tweening;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

// Takes the main camera to a point or an entity of the house, panning and zooming over a duration.
public class TargetCamera : MonoBehaviour
{
    private Tweener _tween;

    public Tweener MoveToPosition(Vector3 position, float zoom, float duration)
    {
        var uiManager = GameManager.UIManager;
        var startPosition = uiManager.MainCamera.transform.position;
        var startZoom = uiManager.MainCamera.orthographicSize;
        // Keeps the camera's own z, so only x and y move and any z given is ignored.
        var targetPosition = new Vector3(position.x, position.y, startPosition.z);

        // Stops a move still running, so two tweens don't set the camera in turn.
        _tween?.Kill();
        float progress = 0f;
        // Eased OutQuad, fast at first and slowing to the end; with start zoom 10 and target 5, a
        // value of 0.5 sets zoom 7.5 and the position halfway.
        _tween = DOTween.To(() => progress, value =>
        {
            progress = value;
            uiManager.SetCameraZoom(Mathf.Lerp(startZoom, zoom, value));
            uiManager.SetCameraPosition(Vector3.Lerp(startPosition, targetPosition, value));
        }, 1f, duration).SetEase(Ease.OutQuad);
        return _tween;
    }

    public Tweener MoveToEntity(Entity entity, float zoom, float duration = 0.5f, float offsetX = 0f, float offsetY = 0f)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The entity must have a Translation; GetComponentData throws otherwise.
        float3 position = entityManager.GetComponentData<Translation>(entity).Value;
        return MoveToPosition(new Vector3(position.x + offsetX, position.y + offsetY, 0f), zoom, duration);
    }
}
