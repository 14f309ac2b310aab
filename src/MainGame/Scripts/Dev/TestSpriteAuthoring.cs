using UnityEngine;
using Unity.Entities;
using Unity.Transforms;

public class TestSpriteAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
	/// <summary>
	/// Runs once at conversion. The entity gets only the TestSprite tag and transform copying.
	/// </summary>
	public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
	{
		dstManager.AddComponent<TestSprite>(entity);

		//	Forcing the hybrid approach for positioning the mesh.
		dstManager.AddComponent<CopyTransformToGameObject>(entity);
	}
}
