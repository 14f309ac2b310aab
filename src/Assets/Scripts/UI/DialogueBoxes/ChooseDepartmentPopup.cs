/*
 * Lets the player pick one department. Button index i stands for PotionCategory value i+1, and
 * cancel reports None. Accept stays disabled until a button is chosen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class ChooseDepartmentPopup : MonoBehaviour
{
	public Button[] buttons;
	public TextMeshProUGUI departmentName;
	public Button acceptButton;

	private int _selectedIndex;

	public Action<PotionCategory> OnComplete;

	private void Start()
	{
		_selectedIndex = -1;
		departmentName.text = null;
		acceptButton.interactable = false;
		
		UpdateColors();
	}

	public void OnButtonClicked(int index)
	{
		_selectedIndex = index;

		// Adding 1 to the enum gives the same i+1 mapping as accept. For example, index 0 maps to
		// category value 1.
		departmentName.text = ((PotionCategory)index+1).GetLocalizedName();
		acceptButton.interactable = true;
		UpdateColors();
	}

	public void OnCancelButton()
	{
		OnComplete?.Invoke(PotionCategory.None);
	}

	public void OnAcceptButton()
	{
		OnComplete?.Invoke((PotionCategory)(_selectedIndex+1));
	}
	
	private void UpdateColors()
	{
		// Set the color of the button
		for (int i = 0; i < buttons.Length; i++)
		{
			ColorBlock colorBlock = buttons[i].colors;
			// The selected button is fully opaque and the others are at half alpha. With
			// _selectedIndex at -1, every button is dimmed.
			colorBlock.normalColor = i == _selectedIndex ? Color.white : new Color(1, 1, 1, 0.5f);
			buttons[i].colors = colorBlock;
		}
	}
}
