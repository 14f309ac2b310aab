/*
 * Shows one taste-scale cell in one of three states by swapping its Image sprite and text colour.
 * TasteScalePopup also reuses the State enum for its connectors.
 */
using UnityEngine;
using TMPro;

public class TasteScaleIcon : MonoBehaviour
{
	public Sprite offSprite;
	public Sprite activeSprite;
	public Sprite outSprite;
	
	public TextMeshProUGUI text;

	public Color offTextColor;
	public Color activeTextColor;
	public Color outTextColor;

	public void SetState(State state)
	{
		// Needs an Image on the same GameObject.
		var image = GetComponent<UnityEngine.UI.Image>();
		switch (state)
		{
			case State.Off:
				image.sprite = offSprite;
				this.text.color = offTextColor;
				break;
			case State.Active:
				image.sprite = activeSprite;
				this.text.color = activeTextColor;
				break;
			case State.Out:
				image.sprite = outSprite;
				this.text.color = outTextColor;
				break;
		}
	}

	public enum State
	{
		Off,
		Active,
		Out
	}
}
