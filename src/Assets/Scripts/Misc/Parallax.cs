using UnityEngine;

// Moves its object along with the camera by parallaxStrength (0 = stays in the world, 1 = moves with the camera).
public class Parallax : MonoBehaviour
{
    public Vector2 parallaxStrength;

    private Transform _camera;
    private Vector3 _startPosition;
    private Vector3 _cameraStartPosition;

    private void Start()
    {
        _camera = Camera.main != null ? Camera.main.transform : null;
        _startPosition = transform.localPosition;
        if (_camera != null)
        {
            _cameraStartPosition = _camera.position;
        }
    }

    private void LateUpdate()
    {
        if (_camera == null)
        {
            return;
        }

        Vector3 cameraOffset = _camera.position - _cameraStartPosition;
        transform.localPosition = _startPosition + new Vector3(cameraOffset.x * parallaxStrength.x, cameraOffset.y * parallaxStrength.y, 0f);
    }
}
