/*
 * Each LateUpdate, sizes the camera so its view is spriteWidth pixels wide at ppu pixels per unit.
 */
using UnityEngine;

public class SpriteAspectCamera : MonoBehaviour
{
    public float spriteWidth;
    public float ppu = 128;

    private Camera _camera;

    void Awake()
    {
        _camera = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        float orthographicSize = spriteWidth / ppu / ((float) Screen.width / (float) Screen.height);
        _camera.orthographicSize = orthographicSize / 2f;
    }
}
