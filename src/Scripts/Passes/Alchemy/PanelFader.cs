/*
 * Fades a CanvasGroup with DOTween, activating the object before a fade-in and deactivating it
 * when a fade-out finishes. Show, InstantHide and Fade share one tween handle so each can kill the
 * previous fade, and both events pass the panel and the direction.
 */
using UnityEngine;
using System;
using DG.Tweening;

[RequireComponent(typeof(CanvasGroup))]
public class PanelFader : MonoBehaviour
{
    public float fadeTime = 0.3f;

    public bool IsFading => _fader != null && _fader.IsActive();

    Tweener _fader;
    bool _fadingOut;

    public event Action<PanelFader, bool> OnFadeStart;
    public event Action<PanelFader, bool> OnFadeComplete;

    public void Show(bool show, Action callback = null, float overrideDuration = 0.0f)
    {
        // A running fade-in is left alone when showing again; otherwise the running tween is
        // killed, and because a killed tween skips its OnComplete, an interrupted fade-out is
        // finished here by deactivating the object.
        if (_fader != null && _fader.IsActive() && (_fadingOut || !show))
        {
            _fader.Kill();
            if (_fadingOut)
                gameObject.SetActive(false);

            _fadingOut = false;
        }

        // A zero or negative override falls back to fadeTime.
        var duration = overrideDuration > 0.0f ? overrideDuration : fadeTime;
        var canvasGroup = GetComponent<CanvasGroup>();
        // Showing starts only from an inactive object and always from alpha 0; hiding starts only
        // from an active one, from the current alpha.
        if (show && !gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            canvasGroup.alpha = 0.0f;
            OnFadeStart?.Invoke(this, show);
            _fadingOut = false;
            _fader = canvasGroup.DOFade(1.0f, duration).OnComplete(() =>
            {
                callback?.Invoke();
                OnFadeComplete?.Invoke(this, true);
            });
        }
        else if (!show && gameObject.activeSelf)
        {
            OnFadeStart?.Invoke(this, show);
            _fadingOut = true;
            _fader = canvasGroup.DOFade(0.0f, duration).OnComplete(() =>
            {
                gameObject.SetActive(false);
                callback?.Invoke();
                OnFadeComplete?.Invoke(this, false);
            });
        }
    }

    public void InstantHide()
    {
        if (_fader != null && _fader.IsActive())
            _fader.Kill();

        var canvasGroup = GetComponent<CanvasGroup>();
        canvasGroup.alpha = 0.0f;
        gameObject.SetActive(false);
    }

    public void Fade(bool fadeIn)
    {
        if (_fader != null && _fader.IsActive())
        {
            _fader.Kill();
        }

        var canvasGroup = GetComponent<CanvasGroup>();
        // Alpha is reset first, so Fade(false) holds it at 0 for fadeTime; the active state is
        // never changed here.
        canvasGroup.alpha = 0.0f;
        OnFadeStart?.Invoke(this, fadeIn);
        _fader = canvasGroup.DOFade(fadeIn ? 1.0f : 0.0f, fadeTime).OnComplete(() =>
        {
            OnFadeComplete?.Invoke(this, fadeIn);
        });
    }
}
