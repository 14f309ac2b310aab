/*
 * After each frame's movement, places the audio listener: at the origin while the alchemy view
 * shows, otherwise at the camera's x and y with a zoom-based z.
 */
using UnityEngine;

public class AudioCameraFollower : MonoBehaviour
{
	private Camera _camera;

	private void Awake()
	{
		_camera = GetComponent<Camera>();
	}

	private void LateUpdate()
	{
		if (AudioManager.SoundListener == null)
		{
			return;
		}
		
		Vector3 listenerPosition = _camera.transform.position;
		if (GameManager.UIManager.alchemyView.IsVisible)
		{
			listenerPosition = Vector3.zero;
		}
		else
		{
			var cfg = GameManager.Config;
			// Clamped 0..1 fraction; e.g. min 5, max 15 and size 10 give 0.5, so z lands midway
			// between the two listener limits.
			float normalZoom = Mathf.InverseLerp(cfg.camera.cameraSizeMin, cfg.camera.cameraSizeMax, _camera.orthographicSize);
			AudioManager.SetCameraZoom(normalZoom);
			listenerPosition.z = Mathf.Lerp(cfg.camera.soundListenerZMax,
				cfg.camera.soundListenerZMin, normalZoom);
		}
		AudioManager.SoundListener.position = listenerPosition;
	}
}
