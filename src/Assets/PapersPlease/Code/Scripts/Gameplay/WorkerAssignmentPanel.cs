/*
 * Holds the assignment mode's on-screen panel. Initialize feeds the worker's LedgerWorkerStats to
 * the details view, and the Cancel and Accept button handlers forward to callbacks set by the
 * manager.
 */
using System;
using Unity.Entities;
using UnityEngine;

public class WorkerAssignmentPanel : MonoBehaviour
{
    public WorkerAssignmentPanelDetails workerPanel;

    public Action OnCancel;
    public Action OnAccept;
    public Action<Entity> OnChangeWorker;

    public void Initialize(Entity worker)
    {
        LedgerWorkerStats stats = new LedgerWorkerStats(worker);
        workerPanel.Initialize(stats);
    }

    public void OnCancelButton()
    {
        OnCancel?.Invoke();
    }

    public void OnAcceptButton()
    {
        OnAccept?.Invoke();
    }
}
