/*
 * Offers a short list of random candidates to hire and spawns the chosen one into the house. On
 * the first show, a coroutine loads the name and trait lists from text assets, shuffles them and
 * then builds the cards. Later shows rebuild cards only once every card is gone. Names and traits
 * are drawn in order through running indices that reshuffle their list when they wrap. Each card
 * calls back into HireWorker, which places the new worker in a random room.
 */
using System;

using System.Collections.Generic;

using UnityEngine;

using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using UnityEngine.ResourceManagement.AsyncOperations;
using Unity.Entities;
using Unity.Collections;

using TMPro;

using System.Collections;
using static Database;

public class WorkerHiringPanel : MonoUIPanel, IHideable
{
	/// <summary>
	/// Number of candidate cards built each time the list is empty.
	/// </summary>
	public int workersAvailable = 3;
    public bool IsVisible { get; private set; }

	public GameObject workerSubPanel;
	public RectTransform contentLayout;

	private List<string> _workerNames = new List<string>();
	private List<string> _workerTraits = new List<string>();
	public List<Sprite> WorkerPortraits = new List<Sprite>();

	private bool _isInitialized = false;

	/// <summary>
	/// Read positions into the shuffled name and trait lists; they persist across rebuilds, so new
	/// candidates keep changing.
	/// </summary>
	private int _usedNames = 0;
	private int _usedTraits = 0;

	private IEnumerator GetWorkerStats()
	{
		_workerNames.Clear();
		_workerTraits.Clear();

		// Get names from external file
		AsyncOperationHandle<TextAsset> workerNames = Addressables.LoadAssetAsync<TextAsset>("WorkerNames");
		// Polls once per frame until the asset is loaded; the handle is released only after its
		// text has been copied out.
		while (workerNames.Result == null)
		{
			yield return null;
		}
		// Splitting on the newline character leaves a trailing carriage return on each line of a
		// CRLF file, which FixList strips.
		string[] splitNames = workerNames.Result.text.Split("\n"[0]);
		_workerNames.AddRange(splitNames);
		FixList(_workerNames);
		RandomizeList(_workerNames);
		Addressables.Release(workerNames);
		
		// Get traits from external file
		AsyncOperationHandle<TextAsset> workerTraits = Addressables.LoadAssetAsync<TextAsset>("WorkerTraits");
		while (workerTraits.Result == null)
		{
			yield return null;
		}
		string[] splitTraits = workerTraits.Result.text.Split("\n"[0]);
		_workerTraits.AddRange(splitTraits);
		FixList(_workerTraits);
		RandomizeList(_workerTraits);
		Addressables.Release(workerTraits);

		_isInitialized = true;
		CreateWorkerList();
	}

	private void FixList(List<string> list)
    {
		for (int i = 0; i < list.Count; ++i)
		{
			list[i] = list[i].Replace("\r", "").Replace("\n", "");
		}
	}

	private void RandomizeList(List<string> list)
    {
		for (int i = 0; i < list.Count; ++i)
        {
			string temp = list[i];
			// Swaps each slot with a random one at or after it, so every ordering can come out;
			// integer Random.Range excludes its upper bound.
			int randomIndex = UnityEngine.Random.Range(i, list.Count);
			list[i] = list[randomIndex];
			list[randomIndex] = temp;
        }
    }

	private void Initialize()
    {
		StartCoroutine(GetWorkerStats());
    }

	public override void Show()
	{
		if (IsVisible) { return; }

		AudioManager.PlayAudio("ui_construction_menu_open", gameObject);

		IsVisible = true;

        gameObject.SetActive( true );
        base.Show();

		// The first show defers list building to the loading coroutine, which calls
		// CreateWorkerList when it finishes.
		if (!_isInitialized)
        {
			Initialize();
		}
        else
        {
			CreateWorkerList();
		}
	}

	public override void Hide()
	{
		if (IsVisible)
		{
			AudioManager.PlayAudio("ui_construction_menu_close", gameObject);

			base.Hide();

			gameObject.SetActive( false );

			IsVisible = false;
		}
	}

	public void CreateWorkerList()
    {
		if (!_isInitialized) { return; }

		// Cards are rebuilt only after every previous card has been hired and destroyed, so a
		// partly hired list stays as it was between shows.
		if (contentLayout.childCount == 0)
		{
			// Cycle through the three portraits, starting at a random one
			int counter = UnityEngine.Random.Range(0, 3);
			for (int i = 0; i < workersAvailable; ++i)
			{
				string name = GetName();
		
				List<string> traits = GetTraits();
		
				string traitsList = "";
				for (int j = 0; j < traits.Count; ++j)
				{
					if (j > 0) { traitsList += ", "; };
					traitsList += traits[j];
				}
		
				GameObject newWorkerPanel = Instantiate(workerSubPanel, Vector3.zero, Quaternion.identity, contentLayout);
				newWorkerPanel.GetComponent<WorkerHiringSubPanel>().Initialize(this, WorkerPortraits[counter], name, traitsList);
		
				counter++;
				if (counter >= 3) { counter = 0; }
			}
		}
	}

	private string GetName()
    {
		string name = _workerNames[_usedNames];

		_usedNames++;
		// Wraps one short of the end and reshuffles: with 10 names, indices 0 to 8 are handed out
		// before the reset.
		if (_usedNames >= _workerNames.Count - 1)
        {
			_usedNames = 0;
			RandomizeList(_workerNames);
		}

		return name;
	}

	private List<string> GetTraits()
	{
		List<string> traits = new List<string>();

		traits.Add(_workerTraits[_usedTraits]);

		_usedTraits++;
		if (_usedTraits >= _workerTraits.Count - 1)
		{
			_usedTraits = 0;
			RandomizeList(_workerTraits);
		}

		// Adds 0 to 2 extra traits, so a candidate gets 1 to 3 in total, sorted alphabetically
		// before display.
		int maxTraits = UnityEngine.Random.Range(0, 3);
		for (int i = 0; i < maxTraits; ++i)
		{
			traits.Add(_workerTraits[_usedTraits]);

			_usedTraits++;
			if (_usedTraits >= _workerTraits.Count - 1)
			{
				_usedTraits = 0;
				RandomizeList(_workerTraits);
			}
		}

		traits.Sort();
		
		return traits;
	}

	public void HireWorker(string workerName, string workerTemplate)
    {
		AudioManager.PlayAudio("ui_research_window_research_completed", gameObject);

		// Get a random position in any room
		EntityQuery roomQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().roomQuery;
		NativeArray<Room> rooms = roomQuery.ToComponentDataArray<Room>(Allocator.TempJob);
		Vector3Int position;

		if (rooms.Length > 0)
		{
			int randomRoom = UnityEngine.Random.Range(0, rooms.Length);
			// A room spanning x 0 to 10 gives x from 1 to 7, one tile above the room's bottom row.
			position = new Vector3Int(UnityEngine.Random.Range(rooms[randomRoom].Bounds.xMin + 1, rooms[randomRoom].Bounds.xMax - 2),
									  rooms[randomRoom].Bounds.yMin + 1,
									  0);
		}
		else
        {
			// Without rooms, x falls in -5 to 4 on row 0.
			position = new Vector3Int(UnityEngine.Random.Range(-5, 5), 0, 0);
		}

		// The portrait sprite's name arrives as workerTemplate; the spawn point is offset by -0.5
		// on z.
		Entity workerEntity = Worker.InstantiateWorker("Worker_Greaser", 
													   House.TileFloorToWorld( position ) + new Vector3(0.0f, 0.0f, -0.5f), 
													   workerName, 
													   workerTemplate,
													   Worker.SkillType.Greasing);

		GameEvent.Create(new WorkerHired { Worker = workerEntity }, false);

		// The TempJob array is disposed here, after its last read.
		rooms.Dispose();
	}
}
