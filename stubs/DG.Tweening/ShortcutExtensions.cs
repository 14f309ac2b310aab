// Stand-in for DOTween's DG.Tweening shortcut extensions (DOMoveX, DOLocalMove, DOScale, DOFade, DOColor, DOAnchorPosX/Y, DOSizeDelta, DOPunch*, DOShake*, DOKill ...): each makes a tween of one value of its target.
using System;
using System.Reflection;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static TweenerCore<T> On<T>(object target, TweenerCore<T> tween)
        {
            tween.target = target;
            return tween;
        }

        // A shake or punch moves around the start value and ends back on it.
        static TweenerCore<T> Around<T>(object target, DOGetter<T> getter, DOSetter<T> setter, float duration) =>
            On(target, new TweenerCore<T>(getter, setter, getter(), duration, (start, end) => start));

        // The value a component shows under a property name (a UI graphic's color, a canvas group's alpha, a scroll view's position...).
        static PropertyInfo Property(object target, string name, Type type)
        {
            // The most derived declaration wins, so that a property hidden with 'new' is still found once.
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (p != null && p.PropertyType == type && p.CanRead && p.CanWrite)
                    return p;
            }
            return null;
        }

        static PropertyInfo Required(object target, string name, Type type) =>
            Property(target, name, type) ?? throw new ArgumentException($"{target.GetType().Name} has no {type.Name} property '{name}' to tween");

        static TweenerCore<T> OnProperty<T>(object target, string name, T endValue, float duration)
        {
            var p = Required(target, name, typeof(T));
            return On(target, new TweenerCore<T>(() => (T)p.GetValue(target), v => p.SetValue(target, v), endValue, duration));
        }

        // Transform

        public static TweenerCore<float> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false) =>
            On(target, new TweenerCore<float>(() => target.position.x, x => target.position = new Vector3(x, target.position.y, target.position.z), endValue, duration));

        /// <summary>
        /// snapping is ignored here, while DOTween rounds the tweened values to whole numbers when
        /// it is true.
        /// </summary>
        public static TweenerCore<Vector3> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            On(target, new TweenerCore<Vector3>(() => target.localPosition, v => target.localPosition = v, endValue, duration));

        public static TweenerCore<Vector3> DOScale(this Transform target, Vector3 endValue, float duration) =>
            On(target, new TweenerCore<Vector3>(() => target.localScale, v => target.localScale = v, endValue, duration));

        public static TweenerCore<Vector3> DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static TweenerCore<float> DOScaleX(this Transform target, float endValue, float duration) =>
            On(target, new TweenerCore<float>(() => target.localScale.x, x => target.localScale = new Vector3(x, target.localScale.y, target.localScale.z), endValue, duration));

        /// <summary>
        /// Only Fast and LocalAxisAdd exist here and any other value acts as Fast, setting the
        /// world rotation; DOTween also has FastBeyond360 and WorldAxisAdd.
        /// </summary>
        public static TweenerCore<Quaternion> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            var start = target.localRotation;
            switch (mode)
            {
                case RotateMode.LocalAxisAdd:
                    return On(target, new TweenerCore<Quaternion>(() => target.localRotation, q => target.localRotation = q, start * Quaternion.Euler(endValue), duration));
                default:
                    return On(target, new TweenerCore<Quaternion>(() => target.rotation, q => target.rotation = q, Quaternion.Euler(endValue), duration));
            }
        }

        /// <summary>
        /// punch, vibrato and elasticity are ignored, so the value never leaves its start, unlike
        /// DOTween, which pushes it by punch and springs it back.
        /// </summary>
        public static TweenerCore<Vector3> DOPunchPosition(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f, bool snapping = false) =>
            Around(target, () => target.localPosition, v => target.localPosition = v, duration);

        public static TweenerCore<Vector3> DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f) =>
            Around(target, () => target.localScale, v => target.localScale = v, duration);

        public static TweenerCore<Quaternion> DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f) =>
            Around(target, () => target.localRotation, q => target.localRotation = q, duration);

        /// <summary>
        /// strength, vibrato, randomness and fadeOut are ignored too: the position stays put, where
        /// DOTween shakes it randomly before it settles.
        /// </summary>
        public static TweenerCore<Vector3> DOShakePosition(this Component target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            var t = target.transform;
            return Around(target, () => t.localPosition, v => t.localPosition = v, duration);
        }

        // RectTransform

        public static TweenerCore<float> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            On(target, new TweenerCore<float>(() => target.anchoredPosition.x, x => target.anchoredPosition = new Vector2(x, target.anchoredPosition.y), endValue, duration));

        public static TweenerCore<float> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false) =>
            On(target, new TweenerCore<float>(() => target.anchoredPosition.y, y => target.anchoredPosition = new Vector2(target.anchoredPosition.x, y), endValue, duration));

        public static TweenerCore<Vector2> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            On(target, new TweenerCore<Vector2>(() => target.sizeDelta, v => target.sizeDelta = v, endValue, duration));

        public static TweenerCore<Vector2> DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true) =>
            Around(target, () => target.anchoredPosition, v => target.anchoredPosition = v, duration);

        public static TweenerCore<Vector2> DOShakeAnchorPos(this RectTransform target, float duration, Vector2 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true) =>
            Around(target, () => target.anchoredPosition, v => target.anchoredPosition = v, duration);

        // Graphics, sprite renderers, texts and canvas groups: their color or alpha

        public static TweenerCore<Color> DOColor(this Component target, Color endValue, float duration) =>
            OnProperty(target, "color", endValue, duration);

        /// <summary>
        /// A target with neither a float alpha nor a Color color throws ArgumentException when
        /// called; DOTween defines DOFade only on types that have one, so such a call does not
        /// compile there.
        /// </summary>
        public static TweenerCore<float> DOFade(this Component target, float endValue, float duration)
        {
            if (Property(target, "alpha", typeof(float)) != null)
                return OnProperty(target, "alpha", endValue, duration);
            var p = Required(target, "color", typeof(Color));
            return On(target, new TweenerCore<float>(() => ((Color)p.GetValue(target)).a, a =>
            {
                var c = (Color)p.GetValue(target);
                c.a = a;
                p.SetValue(target, c);
            }, endValue, duration));
        }

        // Scroll views

        public static TweenerCore<Vector2> DONormalizedPos(this Component target, Vector2 endValue, float duration, bool snapping = false) =>
            OnProperty(target, "normalizedPosition", endValue, duration);

        /// <summary>
        /// Found by reflection, so any Component compiles here; DOTween offers this only on
        /// ScrollRect.
        /// </summary>
        public static TweenerCore<float> DOHorizontalNormalizedPos(this Component target, float endValue, float duration, bool snapping = false) =>
            OnProperty(target, "horizontalNormalizedPosition", endValue, duration);

        // Killing the tweens of a target

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
    }
}
