/*
 * Shows one VIP entry in the factions ledger. Initialize fills the portrait, name and description
 * from a LedgerFactionsData, while Clear resets the entry to an unknown-contact placeholder and
 * drops the data.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LedgerFactionsElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	private LedgerFactionsPanel _owner;
	public Image portrait;
	public TextMeshProUGUI title;
	public TextMeshProUGUI description;
	public GameObject imageEndorserOff;
	public GameObject imageEndorserOn;
	private LedgerFactionsData _data;
	
	public Image background;
	public Sprite backgroundOdd;
	public Sprite backgroundEven;
	public Sprite portraitEmpty;
	
	public void Initialize(LedgerFactionsPanel owner_, LedgerFactionsData data_, bool odd)
	{
		_owner = owner_;
		_data = data_;
		portrait.sprite = _data.portrait;
		title.SetText(_data.title);
		description.SetText(_data.description);
		// Exactly one endorser image is active: with a threshold of 3 favors, 2 endorsements show
		// the off image and 3 or more show the on image.
		imageEndorserOff.SetActive(_data.endorsements < GameManager.Config.vips.numFavorsNeeded);
		imageEndorserOn.SetActive(_data.endorsements >= GameManager.Config.vips.numFavorsNeeded);
		// Alternating sprites give striped rows; Clear leaves the background as it was.
		background.sprite = odd ? backgroundOdd : backgroundEven;
	}

	public void Clear()
	{
		portrait.sprite = portraitEmpty;
		title.SetText(Localize.GetText("Actor/Unknown/Name"));
		description.SetText(Localize.GetText("Ledger/Factions/VIPstatus/NoContact"));
		imageEndorserOff.SetActive(true);
		imageEndorserOn.SetActive(false);
		_data = null;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
	}
	
	public void OnPointerExit(PointerEventData eventData)
	{
	}
}
