/*
 * Bakes a guidance sign into a GuidanceSign component. Entry signs point Up and are tagged
 * Artifact, and all others point Down.
 */
using Unity.Entities;
using UnityEngine;

public class GuidanceSignAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
	[Tooltip("Use None for a stop sign")]
	public PotionCategory department;
	public bool isDepartmentSign;
	public bool isEntrySign;
	
	public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
	{
		dstManager.AddComponentData(entity, new GuidanceSign
		{
			Direction = isEntrySign ? MoveDirection.Up : MoveDirection.Down,
			Category = department,
			IsDepartmentSign = isDepartmentSign,
			IsEntrySign = isEntrySign
		});
		
		// Only entry signs receive the Artifact tag.
		if (isEntrySign)
		{
			dstManager.AddComponent<Artifact>(entity);
		}
	}
}
