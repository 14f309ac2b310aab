/*
 * Lets the player choose a target for a worker's manual assignment by pointing at a piece of
 * equipment or a room. Show hides the list element's parent, blocks popups and entity panels, and
 * starts a coroutine that runs once per frame. Each frame the coroutine moves the selection frames
 * to the pointer and raycasts for equipment. If no equipment is hovered, it tests the room bounds
 * instead, and a click records a machine or room assignment. A click that records an assignment,
 * or Cancel, ends the loop; Hide then unblocks the UI, reports the result, restores the parent and
 * destroys this object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using static Inventory;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

public class WorkerAssignment : MonoBehaviour
{
	/// <summary>
	/// None hides all three widgets, Unselected shows only the no-selection widget, and the other
	/// two show their own widget.
	/// </summary>
	private enum SelectionTypes
	{
		None,
		Unselected,
		Equipment,
		Room
	}
	
	[SerializeField]
	public GameObject equipmentSelection;

	[SerializeField]
	public RectTransform equipmentFrame;

	[SerializeField]
	public TextMeshProUGUI equipmentText;

	[SerializeField]
	public RectTransform equipmentHighlight;

	[SerializeField]
	public GameObject roomSelection;

	[SerializeField]
	public RectTransform roomFrame;

	[SerializeField]
	public TextMeshProUGUI roomText;

	[SerializeField]
	public RectTransform roomHighlight;

	[SerializeField]
	public GameObject noSelection;

	[SerializeField]
	public RectTransform noSelectionFrame;

	private LedgerWorkersListElement listElement;

	/// <summary>
	/// Set to true only when a click records an assignment, and passed to WorkerAssigned in Hide.
	/// </summary>
	private bool _selectionSuccessful;

	/// <summary>
	/// One resting x offset shared by all three frames, mirrored to its negative when the pointer
	/// is on the right half of the screen.
	/// </summary>
	private float _frameDefaultX;

	private EntityManager _manager;

	public void Show(LedgerWorkersListElement listElement_)
	{
		listElement = listElement_;
		if (listElement.parent != null)
		{
			listElement.parent.SetActive(false);
		}

		// Read before the coroutine starts any tween, so it holds the frame's resting position.
		_frameDefaultX = equipmentFrame.anchoredPosition.x;
		
		_selectionSuccessful = false;
		_manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		
		GameManager.UIManager.BlockPopups = true;
		GameManager.UIManager.BlockEntityPanels = true;
		StartCoroutine(WorkerAssignmentSelection());
	}
	
	private IEnumerator WorkerAssignmentSelection()
	{
		// Waits a quarter second before any widget is shown or any input is read.
		yield return new WaitForSeconds(0.25f);

		ToggleSelection(SelectionTypes.Unselected);
	
		var hoverEquipment = false;
		var selectionMode = true;
		while (selectionMode)
		{
			// Make the selection frame follow the pointer
			equipmentSelection.transform.position = Input.mousePosition;
			roomSelection.transform.position = Input.mousePosition;
			noSelection.transform.position = Input.mousePosition;
			// For example, with a resting x of 120 and the pointer past half the screen width, the
			// frames tween toward x = -120 and flip to the other side of the pointer.
			var newX = _frameDefaultX;
			if (Input.mousePosition.x > (Screen.width / 2.0f))
				newX = -_frameDefaultX;
			// A new 0.35-second tween toward newX starts each frame from the current position, and
			// y is kept unchanged.
			DOTween.To(() => equipmentFrame.anchoredPosition, 
				x => equipmentFrame.anchoredPosition = x, 
				new Vector2(newX, equipmentFrame.anchoredPosition.y), 0.35f);
			DOTween.To(() => roomFrame.anchoredPosition, 
				x => roomFrame.anchoredPosition = x, 
				new Vector2(newX, roomFrame.anchoredPosition.y), 0.35f);
			DOTween.To(() => noSelectionFrame.anchoredPosition, 
				x => noSelectionFrame.anchoredPosition = x, 
				new Vector2(newX, noSelectionFrame.anchoredPosition.y), 0.35f);
			
			// Check if we're hovering something that we can assign a worker to
			var hit = Physics2D.Raycast(Camera.main.ScreenToWorldPoint(Input.mousePosition), Vector2.zero);
			if (hit.collider != null)
			{
				var prefab = hit.transform.GetComponent<MonoPrefabPopupTrigger>();
				if (prefab != null)
				{
					ToggleSelection(SelectionTypes.Equipment);
					// Stays false unless the entity lacks NPC.State, so hovering an NPC still lets
					// the room test below run.
					hoverEquipment = false;
					var equipEntity = GameManager.AssetManager.GetEntity(prefab.mainObject);
					if (equipEntity != Entity.Null)
					{
						if (!_manager.HasComponent<NPC.State>(equipEntity))
						{
							hoverEquipment = true;
							var showText = true;
							if (_manager.HasComponent<Equipment.RequiredSkill>(equipEntity))
							{
								var requiredSkill =
									_manager.GetComponentData<Equipment.RequiredSkill>(equipEntity);
								var skills = _manager.GetBuffer<Worker.Skill>(listElement.CurrentWorker.entity);
								// The worker's skill buffer is indexed by the required skill's
								// enum value. A level below the minimum shows red requirement text
								// in place of the name, and clicks are then ignored.
								if (skills[(int)requiredSkill.Skill].Value < requiredSkill.MinimumLevel)
								{
									var requirementText = Localize.GetText("Equipment/WorkerRequirement");
									requirementText = requirementText.Replace("{Rank}",
										Worker.GetWorkerRankText(requiredSkill.MinimumLevel));
									requirementText = requirementText.Replace("{WorkerType}",
										Worker.GetWorkerSkillText(requiredSkill.Skill));
									equipmentText.SetText("<color=#7a2b24>" + requirementText + "</color>");
									showText = false;
								}
							}
							if (showText)
							{
								var prefabComponent = _manager.GetComponentData<EntityPrefab>(equipEntity);
								var equipName = Localize.GetText(prefabComponent.PrefabName + "/Name");
								equipmentText.SetText(equipName);

								var actions = GameManager.Input.Actions.MainView;
								if (actions.Click.WasPerformedThisFrame())
								{
									var assignment = new Worker.ManualAssignment
									{
										Type = Worker.ManualAssignmentType.Machine,
										Target = equipEntity
									};
									Worker.ChangeManualAssignment(listElement.CurrentWorker.entity, assignment);
									_selectionSuccessful = true;
									selectionMode = false;
								}
							}
						}
					}
				}
				else
				{
					hoverEquipment = false;
					ToggleSelection(SelectionTypes.Unselected);
				}
			}
			else
			{
				hoverEquipment = false;
				ToggleSelection(SelectionTypes.Unselected);
			}
			// Runs only when no assignable equipment is hovered, and it can replace the widget
			// chosen above.
			if (!hoverEquipment)
			{
				// Check if there's a room we're hovering
				var roomGraph = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>();
				var query = roomGraph.roomQuery;
				var rooms = query.ToEntityArray(Allocator.Temp);
				for (var i = 0; i < rooms.Length; i++)
				{
					var room = _manager.GetComponentData<Room>(rooms[i]);

					// Room bounds are stored in tiles and converted to world space, with the
					// center and the pointer both placed at z = 0 so that Contains compares them
					// in one plane.
					var roomCenter = House.TileToWorld(Vector3Int.RoundToInt(room.Bounds.center));
					roomCenter.z = 0;
					var roomSize = House.TileToWorld(Vector3Int.RoundToInt(room.Bounds.size));
					var roomBounds = new Bounds(roomCenter, roomSize);
					var pointerWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
					pointerWorldPos.z = 0;
					if (roomBounds.Contains(pointerWorldPos))
					{
						ToggleSelection(SelectionTypes.Room);

						// Rooms that are planned, under construction or marked for removal show a
						// notice and break before the click check, so they cannot be assigned.
						if (_manager.HasComponent<PlannedForConstruction>(rooms[i]) ||
						    _manager.HasComponent<UnderConstruction>(rooms[i]) ||
						    _manager.HasComponent<MarkedForRemoval>(rooms[i]))
						{
							roomText.SetText(Localize.GetText("Ledger/UnderConstruction"));
							break;
						}
						roomText.SetText(Localize.GetText($"{room.NameKey}"));

						var actions = GameManager.Input.Actions.MainView;
						if (!actions.Click.WasPerformedThisFrame())
							break;

						var assignment = new Worker.ManualAssignment
						{
							Type = Worker.ManualAssignmentType.Room,
							Target = rooms[i]
						};
						Worker.ChangeManualAssignment(listElement.CurrentWorker.entity, assignment);
						_selectionSuccessful = true;
						selectionMode = false;
						break;
					}
					// Each room that does not contain the pointer resets the widget to Unselected,
					// so with no match the loop ends Unselected. This also hides any Equipment
					// widget set earlier in the frame.
					ToggleSelection(SelectionTypes.Unselected);
				}
				rooms.Dispose();
			}
			
			var regularActions = GameManager.Input.Actions.MainView;
			// Cancel ends the loop with _selectionSuccessful left false, so Hide reports that no
			// assignment was made.
			if (regularActions.Cancel.WasPerformedThisFrame())
			{
				selectionMode = false;
			}

			yield return null;
		}
		ToggleSelection(SelectionTypes.None);
		Hide();
	}

	/// <summary>
	/// Both highlights are turned off whatever type is passed.
	/// </summary>
	private void ToggleSelection(SelectionTypes selectionType)
	{
		equipmentSelection.SetActive(selectionType == SelectionTypes.Equipment);
		equipmentHighlight.gameObject.SetActive(false);
		roomSelection.SetActive(selectionType == SelectionTypes.Room);
		roomHighlight.gameObject.SetActive(false);
		noSelection.SetActive(selectionType == SelectionTypes.Unselected);
	}

	/// <summary>
	/// Undoes the blocking that Show set up. Destroying the GameObject also stops the coroutine if
	/// Hide is called directly.
	/// </summary>
	public void Hide()
	{
		GameManager.UIManager.BlockPopups = false;
		GameManager.UIManager.BlockEntityPanels = false;
		
		listElement.WorkerAssigned(_selectionSuccessful);
		if (listElement.parent != null)
		{
			listElement.parent.SetActive(true);
		}
		Destroy(gameObject);
	}
}
