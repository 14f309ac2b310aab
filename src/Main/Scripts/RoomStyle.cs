/*
 * Defines a room style as an editor-created asset: its tile sets, size limits, costs, placement
 * rules and base rating. The Guid id comes from the serialized static-data id, and the display
 * name is looked up from nameKey.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(menuName = "PT/Room Style")]
public class RoomStyle : ScriptableObject
{
	[SerializeField] private StaticDataId _staticDataId;
	public string nameKey;
	public AssetReferenceSprite previewSprite;
	public RoomType fixedRoomType;
	public bool isStaircase;
	public WallTileSet floorTileSet;
	public WallTileSet ceilingTileSet;
	public WallTileSet wallTileSet;
	public string background;
	public Vector2Int maxSize;
	public int baseConstructionCost;
	public float additionalCostPerTile;
	public bool canBuildAboveGround;
	public bool canBuildUnderground;
	public bool allowCustomers;
	public int baseRating;

	public Guid Id => _staticDataId.Guid;
	public string LocalizedName => Localize.GetText(nameKey);
	
	public Vector2Int GetMinSize()
	{
		// For a staircase the minimum width equals its maximum width. Otherwise the floor cut span
		// (cut.max - cut.min + 1) is taken off twice. For example, with maxSize.x 20 and a cut of
		// 2..4, the width is 20 - 3*2 = 14. Height is fixed at 6.
		var x = isStaircase ? maxSize.x : maxSize.x - (floorTileSet.cut.max - floorTileSet.cut.min + 1) * 2;
		var y = 6;
		return new Vector2Int(x, y);
	}
}
