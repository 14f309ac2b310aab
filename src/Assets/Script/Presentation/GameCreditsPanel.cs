/*
 * Shows a scrolling credits panel whose text is built from tab-separated text assets when Show is
 * called. Update then scrolls the view down automatically or by the move input. After reaching the
 * bottom it waits three seconds and jumps back to the top. Hide fades the panel out and then
 * destroys its GameObject.
 */
using UnityEngine;
using TMPro;
using System;
using UnityEngine.UI;
using System.Text;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class GameCreditsPanel : MonoBehaviour
{
	public float scrollSpeed;
	public ScrollRect scrollRect;
	
	public TextMeshProUGUI text;

	public AssetReference[] textFiles;
	
	private float _verticalSpeed;

	private bool _isEnding;
	private float _endTime;

	public bool IsVisible { get; private set; }

	public void Show()
	{
		if (IsVisible)
			return;

		IsVisible = true;

		GetComponent<PanelFader>().Show(true);
		
		AudioManager.PlayAudio("ui_menu_option_open", gameObject);
		
		text.text = GetCredits();
		
		// Get num lines
		int numLines = 1; // Start at 1 because text starts with line
		int lastIndex = 0;
		
		// Each newline adds one line, and lastIndex steps past the match so the search moves on.
		while((lastIndex = text.text.IndexOf('\n', lastIndex)) != -1)
		{
			numLines++;
			lastIndex++;
		}
		
		// Speed is in normalized scroll units per second, so longer credits scroll more slowly.
		// For example, 500 lines at scrollSpeed 1 gives 0.1, taking 10 seconds from top to bottom.
		_verticalSpeed = 50f / numLines * scrollSpeed;
		
		// Resize text box
		var rt = (RectTransform)text.transform;
		// The text box height is set to the text's preferred height so the scroll range covers all
		// lines.
		rt.sizeDelta = new Vector2(rt.sizeDelta.x, text.GetPreferredValues().y);
		
		scrollRect.verticalNormalizedPosition = 1f;

		_endTime = 0f;
	}

	public void Hide()
	{
		if (!IsVisible)
			return;

		AudioManager.PlayAudio("ui_menu_option_close", gameObject);

		GameManager.UIManager.ShowModalDimmer(false, false);
		IsVisible = false;

		GetComponent<PanelFader>().Show(false, () => { Destroy(gameObject); });
	}

	private string GetCredits()
	{
		var builder = new StringBuilder();

		var boldFont = Localize.GetFontName("Default Bold");
		
		foreach (var textFile in textFiles)
		{
			// WaitForCompletion blocks until each asset has loaded, so the text is complete before
			// Show measures it.
			var handle = Addressables.LoadAssetAsync<TextAsset>(textFile);
			var creditsFile = handle.WaitForCompletion();
			
			var textLines = creditsFile.text.Split('\n');

			foreach (var line in textLines)
			{
				var columns = line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries);

				// Empty lines become blank rows, and one column is a centred heading with <b>
				// mapped to the bold font. Two or more columns put column 1 left-aligned from 53%
				// and column 0 right-aligned in the first 47%, with line-height 0 so both share a
				// row. Further columns are ignored.
				if (columns.Length == 0)
				{
					builder.Append("\n");
				}
				else if (columns.Length == 1)
				{
					var tag = columns[0].Replace("<b>", "<font=\"" + boldFont + "\">").Replace("</b>", "</font>");
					
					builder.Append("<align=center>" + tag + "</align>\n");
				}
				else
				{
					builder.Append("<pos=53%><align=left>" + columns[1] + "<line-height=0></align>\n");
					builder.Append("<width=47%><align=right><line-height=1.25em>" + columns[0] + "</width><line-height=1.75em></align>\n");
				}
			}
		}

		return builder.ToString();
	}
	
	private void Update()
	{
		var move = GameManager.Input.Actions.MainView.Move.ReadValue<Vector2>();

		// Move input overrides the auto-scroll, moving 12 normalized units per second in its
		// direction.
		if (move.y != 0f)
		{
			scrollRect.verticalNormalizedPosition += Mathf.Sign(move.y) * 12f * Time.deltaTime;
		}
		else
		{
			if (scrollRect.verticalNormalizedPosition > 0f)
			{
				scrollRect.verticalNormalizedPosition -= _verticalSpeed * Time.deltaTime;
			}
			else
			{
				// At the bottom, the first frame records the time, and the view resets to the top
				// 3 seconds later.
				if (!_isEnding)
				{
					_isEnding = true;
					_endTime = Time.time;
				}
				else if (Time.time > _endTime + 3f)
				{
					_isEnding = false;
					scrollRect.verticalNormalizedPosition = 1f;
				}
			}
		}
	}
}
