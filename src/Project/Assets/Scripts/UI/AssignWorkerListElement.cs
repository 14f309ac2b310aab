/*
 * A list row for one worker: SetWorker fills only the name text, taken from the ledger's workers
 * panel, and SetSelected shows or hides the selection icon.
 */
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class AssignWorkerListElement : MonoBehaviour
{
    public GameObject selectionIcon;
    public Image icon;
    public TextMeshProUGUI workerName;
    public TextMeshProUGUI workerTitle;
    public Button button;

    public void SetWorker(Entity worker)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        workerName.text = GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(worker);
    }

    public void SetSelected(bool selected)
    {
        selectionIcon.SetActive(selected);
    }
}
