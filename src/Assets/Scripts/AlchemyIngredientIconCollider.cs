/*
 * Gives an ingredient icon a 2D physics mass and a collider matching the part of the icon its
 * ingredient occupies. Awake copies mass onto the Rigidbody2D. UpdateCollider replaces any
 * previous collider with a half-size box for a single-side split, or with a circle otherwise,
 * sized from the RectTransform.
 */
using UnityEngine;

public class AlchemyIngredientIconCollider : MonoBehaviour
{
	public float mass;

	private IngredientIcon _icon;
	private Collider2D _collider;
	public Collider2D Collider
	{
		get { return _collider; }
	}

	private void Awake()
	{
		// Needs a Rigidbody2D on the same object; later changes to mass are not copied over.
		GetComponent<Rigidbody2D>().mass = mass;
	}

	public void UpdateCollider()
	{
		if(_collider != null)
		{
			// Unity's Destroy takes effect at the end of the frame, so the old and new colliders
			// briefly coexist.
			Destroy(_collider);
			_collider = null;
		}

		if(_icon == null) { _icon = GetComponent<IngredientIcon>(); }

		// The cast throws InvalidCastException if the object has a plain Transform.
		RectTransform rectTransform = (RectTransform)transform;
		switch(_icon.Ingredient.GetSplit())
		{
			case IngredientSplit.Top:
				{
					BoxCollider2D collider = gameObject.AddComponent<BoxCollider2D>();
					// Full width, half height, shifted up a quarter height; a 100×80 icon gets a
					// 100×40 box centred 20 units above.
					collider.size = new Vector2(rectTransform.sizeDelta.x, rectTransform.sizeDelta.y / 2.0f);
					collider.offset = new Vector2(0, rectTransform.sizeDelta.y / 4.0f);
					_collider = collider;
					break;
				}
			// The combined Right and Top value gets a full circle, the same as the default case.
			case IngredientSplit.Right | IngredientSplit.Top:
				{
					CircleCollider2D collider = gameObject.AddComponent<CircleCollider2D>();
					// The radius comes from the width alone, so a non-square icon gets a circle
					// that ignores its height.
					collider.radius = rectTransform.sizeDelta.x / 2.0f;
					_collider = collider;
					break;
				}
			case IngredientSplit.Bottom:
				{
					BoxCollider2D collider = gameObject.AddComponent<BoxCollider2D>();
					collider.size = new Vector2(rectTransform.sizeDelta.x, rectTransform.sizeDelta.y / 2.0f);
					collider.offset = new Vector2(0, -rectTransform.sizeDelta.y / 4.0f);
					_collider = collider;
					break;
				}
			case IngredientSplit.Left:
				{
					BoxCollider2D collider = gameObject.AddComponent<BoxCollider2D>();
					collider.size = new Vector2(rectTransform.sizeDelta.x / 2.0f, rectTransform.sizeDelta.y);
					collider.offset = new Vector2(-rectTransform.sizeDelta.x / 4.0f, 0);
					_collider = collider;
					break;
				}
			case IngredientSplit.Right:
				{
					BoxCollider2D collider = gameObject.AddComponent<BoxCollider2D>();
					collider.size = new Vector2(rectTransform.sizeDelta.x / 2.0f, rectTransform.sizeDelta.y);
					collider.offset = new Vector2(rectTransform.sizeDelta.x / 4.0f, 0);
					_collider = collider;
					break;
				}
			default:
				{
					CircleCollider2D collider = gameObject.AddComponent<CircleCollider2D>();
					collider.radius = rectTransform.sizeDelta.x / 2.0f;
					_collider = collider;
					break;
				}
		}
	}
}
