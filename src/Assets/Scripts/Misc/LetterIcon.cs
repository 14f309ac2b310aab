/*
 * Stops the DOTween sequence held in _tween and, only when one was running, puts the icon back to
 * unit scale and full image alpha so it is not left mid-animation.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class LetterIcon : MonoBehaviour
{   
    protected Sequence _tween = null;
    
    public virtual void KillTween()
    {
        if (_tween != null)
        {
            _tween.Kill();
            _tween = null;
            ((RectTransform)transform).localScale = Vector3.one;
            Image image = GetComponent<Image>();
            if (image != null)
            {
                Color c = image.color;
                c.a = 1;
                image.color = c;
            }
        }
    }
}
