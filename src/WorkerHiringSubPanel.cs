/*
 * Shows one hiring candidate and, when hired, hands its name and portrait to the owning panel
 * before removing itself.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Unity.Entities;

public class WorkerHiringSubPanel : MonoBehaviour 
{
	private WorkerHiringPanel ownerPanel;

	// Front panel
	public Image		_workerPortrait;
	public TextMeshProUGUI	_workerName;
	public TextMeshProUGUI	_workerTrait;

	public void Initialize(WorkerHiringPanel ownerPanel_, 
						   Sprite workerPortrait_, 
						   string workerName_, 
						   string workerTrait_)
    {
		ownerPanel = ownerPanel_;

		_workerPortrait.sprite = workerPortrait_;
		_workerName.SetText(workerName_);
		_workerTrait.SetText(workerTrait_);
    }

	public void HireWorker()
    {
		// The portrait sprite's name doubles as the worker's template; destroying the card lets
		// the owner rebuild once none remain.
		ownerPanel.HireWorker(_workerName.text, 
							  _workerPortrait.sprite.name);
		Destroy(this.gameObject);
	}
}
