/*
 * Fades in a closing screen and pauses game time in the fader callback. It fills the text with
 * clickable, underlined links in place of the placeholders, and its buttons open configured URLs
 * or return to the main menu.
 */
using System;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class EndGameScreen : MonoBehaviour
{
	public TextMeshProUGUI endText;

	public string feedbackUrl;
	public string steamAppUrl;
	public string roadmapUrl;
	public string discordUrl;

	public void Show()
	{
		GetComponent<PanelFader>().Show(true, () =>
		{
			World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
		});

		string fullText = Localize.GetText("Demo/ThanksForPlaying/GOG");
		fullText = fullText.Replace("{Roadmap_link}", "<u><link=\"" + roadmapUrl + "\">" + roadmapUrl + "</link></u>");
		fullText = fullText.Replace("{Discord_link}", "<u><link=\"" + discordUrl + "\">" + discordUrl + "</link></u>");

		endText.text = fullText;
	}

	public void OnFeedbackButton()
	{
		Application.OpenURL(feedbackUrl);
	}

	public void OnWishlistButton()
	{
		Application.OpenURL(steamAppUrl);
	}

	public void OnMenuButton()
	{
		// Does nothing while the main menu is already visible; otherwise it shows the menu, fades
		// out and then releases this addressable instance.
		if (!GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible)
		{
			GameManager.UIManager.menuPanel.mainMenuPanel.Show();
			GetComponent<PanelFader>().Show(false, () =>
			{
				Addressables.ReleaseInstance(gameObject);
			});
		}
	}
}
