/*
 * Sets this object's sprite from GuidanceSignsAtlas, using a name built from the GuidanceSign
 * component on the entity linked to this GameObject. Department signs use the department prefix
 * and category. Other signs use the guidance or entry prefix with category and direction.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.U2D;

public class GuidanceSignSprite : MonoBehaviour
{
    readonly string spritePrefix = "pt-guidance-signs";
    readonly string departmentSpritePrefix = "pt-department-signs";
    readonly string entrySpritePrefix = "entry-sign";

    public void UpdateSprite()
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = GameManager.AssetManager.GetEntity(gameObject);
        var guidanceSign = em.GetComponentData<GuidanceSign>(entity);

        // PotionCategory.None maps to "restricted"; any other category uses its lowercase enum
        // name.
        var stringCategory = guidanceSign.Category == PotionCategory.None ? "restricted" : guidanceSign.Category.ToString().ToLowerInvariant();

        string spriteName; 
        string prefix = spritePrefix;

        if (guidanceSign.IsDepartmentSign)
        {
            spriteName = $"{departmentSpritePrefix}-{stringCategory}";
        }
        else
        {
            if (guidanceSign.IsEntrySign)
            {
                prefix = entrySpritePrefix;
            }

            // Flags are tested in the order right, down, left, so a combined value takes the first
            // match, and no matching flag falls back to up.
            var direction = "up";
            if (guidanceSign.Direction.HasFlag(MoveDirection.Right)) { direction = "right"; }
            else if (guidanceSign.Direction.HasFlag(MoveDirection.Down)) { direction = "down"; }
            else if (guidanceSign.Direction.HasFlag(MoveDirection.Left)) { direction = "left"; }
            spriteName = $"{prefix}-{stringCategory}-{direction}";
        }

        var sprite = GameManager.AssetManager.GetAsset<SpriteAtlas>("GuidanceSignsAtlas").GetSprite(spriteName);

        GetComponent<SpriteRenderer>().sprite = sprite;
    }
}
