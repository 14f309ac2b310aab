/*
 * Renders an inventory icon for each bottle entity and caches it. For each bottle, the body, neck,
 * cap and optional decal sprites from the bottle library are placed on scene renderers, and an
 * offscreen camera renders them into a full-size and a small texture. Initialize must run first,
 * because it creates the caches and the library and registers the post-load rebuild. AddBottle
 * calls belong between StartBatch and EndBatch so the work area is active while rendering. Cache
 * keys are entities, so SaveProductReferences and RemapProductReferences carry icons over by
 * potion Guid when entities are recreated.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;

public class BottleIconManager : MonoBehaviour
{
  public GameObject workArea;
  public Camera bottleCamera;
  public Material material;
  public SpriteRenderer body;
  public SpriteRenderer neck;
  public SpriteRenderer cap;
  public SpriteRenderer decal;

  /// <summary>
  /// Target pixel width of small icons; the height is scaled to keep the aspect ratio.
  /// </summary>
  private const float _smallIconWidth = 70;

  private Dictionary<Entity, Sprite> _bottleSprites;
  private Dictionary<Entity, Sprite> _smallBottleSprites;
  private BottleLibrary _bottleLibrary;

  public BottleLibrary BottleLibrary
  {
    get { return _bottleLibrary; }
  }

  public void Initialize()
  {
    _bottleSprites = new Dictionary<Entity, Sprite>();
    _smallBottleSprites = new Dictionary<Entity, Sprite>();
    _bottleLibrary = new BottleLibrary();
    _bottleLibrary.Load();
    Clear();
    GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
  }

  /// <summary>
  /// Destroys the textures behind every cached sprite before emptying both caches, because the
  /// textures are owned here and are not freed by dictionary removal.
  /// </summary>
  public void Clear()
  {
    if(_bottleSprites != null)
      foreach (var sprite in _bottleSprites.Values)
      {
        Destroy(sprite.texture);
      }
    else 
      _bottleSprites = new Dictionary<Entity, Sprite>();
    if(_smallBottleSprites != null)
      foreach (var sprite in _smallBottleSprites.Values)
      {
        Destroy(sprite.texture);
      }
    else
      _smallBottleSprites = new Dictionary<Entity, Sprite>();
    _bottleSprites.Clear();
    _smallBottleSprites.Clear();
  }

  /// <summary>
  /// Rebuilds icons for every entity that has both Potion and Bottle; the two Temp arrays come from
  /// the same query, so index i matches in both.
  /// </summary>
  public void LoadProducts()
  {
    var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var products = manager.CreateEntityQuery(typeof(Potion), typeof(Bottle));
    var productEntities = products.ToEntityArray(Allocator.Temp);
    var bottleComponents = products.ToComponentDataArray<Bottle>(Allocator.Temp);
    
    StartBatch();
    for (int i = 0; i < productEntities.Length; i++)
    {
      AddBottle(productEntities[i], bottleComponents[i]);
    }
    EndBatch();

    bottleComponents.Dispose();
    productEntities.Dispose();
    products.Dispose();
  }

  private void OnAfterLoad(EntityManager manager)
  {
    // Partial loads keep the existing cache; only a full load rebuilds it.
    if (GameManager.SaveManager.PartialLoad)
      return;
    
    Clear();
    LoadProducts();
  }

  /// <summary>
  /// Maps each cached entity to its potion Guid, for use with RemapProductReferences once entities
  /// are recreated.
  /// </summary>
  public Dictionary<Entity, Guid> SaveProductReferences()
  {
    var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var productReferences = new Dictionary<Entity, Guid>();
    foreach (var product in _bottleSprites.Keys)
    {
      var pPotion = manager.GetComponentData<Potion>(product);
      productReferences.Add(product, pPotion.Id);
    }
    return productReferences;
  }

  /// <summary>
  /// Moves the existing sprites to the entities that now hold each Guid, without re-rendering;
  /// every cached key must be in ids or the indexer throws.
  /// </summary>
  public void RemapProductReferences(Dictionary<Entity, Guid> ids)
  {
    var newBottleSprites = new Dictionary<Entity, Sprite>();
    var newSmallBottleSprites = new Dictionary<Entity, Sprite>();
    foreach (var entity in _bottleSprites.Keys)
    {
      var e = Inventory.Database.GetUnit(ids[entity]).entity;
      newBottleSprites.Add(e,_bottleSprites[entity]);
      newSmallBottleSprites.Add(e, _smallBottleSprites[entity]);
    }
    _bottleSprites = newBottleSprites;
    _smallBottleSprites = newSmallBottleSprites;
  }

  /// <summary>
  /// Returns null when the product has no icon, for example when AddBottle skipped it.
  /// </summary>
  public Sprite GetBottleSprite(Entity product, bool small = false)
  {
    Sprite ret;
    if (small)
      _smallBottleSprites.TryGetValue(product, out ret);
    else
      _bottleSprites.TryGetValue(product, out ret);
    return ret;
  }

  public void StartBatch()
  {
    workArea.SetActive(true);
  }

  public void EndBatch()
  {
    workArea.SetActive(false);
  }

  public void AddBottle(Entity product, Bottle bottle)
  {
    Debug.Log($"add bottle: {product} {bottle.BodyOnTop}");
    // Missing library sprites leave nothing cached for this product, and any earlier icon for it
    // stays in place.
    body.sprite = _bottleLibrary.GetSprite(bottle.BodySprite.ToString());
    neck.sprite = _bottleLibrary.GetSprite(bottle.NeckSprite.ToString());
    cap.sprite = _bottleLibrary.GetSprite(bottle.CapSprite.ToString());

    if (body.sprite == null || neck.sprite == null || cap.sprite == null)
      return;
    
    // Sibling index and the neck's z offset below both depend on BodyOnTop: the neck gets z 0.5,
    // farther from the camera at z -10 than the body, or -0.1, nearer.
    if (bottle.BodyOnTop)
    {
      body.transform.SetSiblingIndex(1);
    }
    else
    {
      body.transform.SetSiblingIndex(0);
    }
    
    if (!bottle.DecalSprite.IsEmpty)
      decal.sprite = _bottleLibrary.GetSprite(bottle.DecalSprite.ToString());
    else
      decal.sprite = null;

    // Scene units are 128 pixels; offsetting by the pivot puts the body's bottom edge at y = 0.
    body.transform.position = new Vector3(0, body.sprite.pivot.y / 128, 0);
    neck.transform.position = body.transform.position + new Vector3((neck.sprite.pivot.x - neck.sprite.rect.width / 2) / 128, neck.sprite.pivot.y / 128, bottle.BodyOnTop ? 0.5f : -0.1f);
    cap.transform.position = neck.transform.position + new Vector3((cap.sprite.pivot.x - cap.sprite.rect.width / 2) / 128, 0, -0.3f);

    if (!bottle.DecalSprite.IsEmpty)
    {
      var data = _bottleLibrary.GetPartForSpritePath(bottle.BodySprite.ToString());
      // dPosOff removes the decal's off-centre pivot so that dPos marks its centre;
      // decalPosition.x of 0.5 is the body's horizontal middle and y is a fraction of body height.
      var dPosOff = new Vector3((decal.sprite.pivot.x - decal.sprite.rect.size.x / 2) / 128, (decal.sprite.pivot.y - decal.sprite.rect.size.y / 2) / 128);
      var dPos = new Vector3((data.decalPosition.x - 0.5f) * (body.sprite.rect.width / 2) / 128, data.decalPosition.y * body.sprite.rect.height / 128, -0.2f);
      decal.transform.position = dPos - dPosOff;
      decal.transform.localScale = new Vector3(data.decalSize, data.decalSize, 1f);
    }

    var width = (int)body.sprite.rect.width;
    // Height in pixels runs from y = 0 to the cap's top edge; a cap at y 2.0 with rect height 40
    // and pivot y 10 gives 256 + 30 = 286.
    var height = (int)(cap.transform.position.y * 128 + (cap.sprite.rect.height - cap.sprite.pivot.y));
    float hgt = height / 128f; 
    // Half-height as orthographic size, with the camera centred vertically, frames exactly 0 to
    // hgt, so 286 px gives size about 1.117.
    bottleCamera.orthographicSize = hgt / 2f;
    bottleCamera.transform.position = new Vector3(0, hgt / 2f, -10);

    var sp = RenderSprite(width, height, false);
    if(_bottleSprites.ContainsKey(product))
      _bottleSprites[product] = sp;
    else
      _bottleSprites.Add(product, sp);
    
    var smallSprite = RenderSprite(width, height, true);
    if(_smallBottleSprites.ContainsKey(product))
      _smallBottleSprites[product] = smallSprite;
    else
      _smallBottleSprites.Add(product, smallSprite);
  }

  public void RemoveBottle(Entity product)
  {
    if (_bottleSprites.ContainsKey(product))
    {
      Destroy(_bottleSprites[product].texture);
      _bottleSprites.Remove(product);
    }

    if (_smallBottleSprites.ContainsKey(product))
    {
      Destroy(_smallBottleSprites[product].texture);
      _smallBottleSprites.Remove(product);
    }
  }

  /// <summary>
  /// Renders the current arrangement into a new texture-backed sprite whose caller owns the
  /// texture; the previous active render texture is restored afterwards.
  /// </summary>
  private Sprite RenderSprite(int width, int height, bool small)
  {
    var rt = RenderTexture.GetTemporary(width, height);
    var prev = RenderTexture.active;
    RenderTexture.active = rt;
    GL.Clear(true, true, Color.clear);
    bottleCamera.targetTexture = rt;
    bottleCamera.Render();

    Sprite toReturn;
    if (small)
    {
      var smallWidth = (int)_smallIconWidth;
      // A 140 x 280 render gives a 70 x 140 small icon.
      var smallHeight = (int)(_smallIconWidth / width * height);
      var smallRt = RenderTexture.GetTemporary(smallWidth, smallHeight);
      RenderTexture.active = smallRt;
      GL.Clear(true, true, Color.clear);
      // The full render is downscaled through the material into the small target, which ReadPixels
      // then reads while it is the active texture.
      Graphics.Blit(rt, smallRt, material);
      var smallMip = new Texture2D(smallWidth, smallHeight, TextureFormat.ARGB32, true);
      smallMip.ReadPixels(new Rect(0, 0, smallWidth, smallHeight), 0, 0);
      smallMip.Apply();
      // Bottom-left pivot and 128 pixels per unit match the scale used when the parts were laid
      // out.
      toReturn = Sprite.Create(smallMip, new Rect(0, 0, smallWidth, smallHeight), Vector2.zero, 128f);
      RenderTexture.active = prev;
      RenderTexture.ReleaseTemporary(smallRt);
    }
    else
    {
      var bigMip = new Texture2D(width, height, TextureFormat.ARGB32, true);
      RenderTexture.active = rt;
      bigMip.ReadPixels(new Rect(0, 0,  width, height), 0, 0);
      bigMip.Apply();
      toReturn = Sprite.Create(bigMip, new Rect(0, 0, width, height), Vector2.zero, 128f);
    }
    
    RenderTexture.active = prev;
    bottleCamera.targetTexture = null;
    RenderTexture.ReleaseTemporary(rt);
    return toReturn;
  }
}
