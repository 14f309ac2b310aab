/*
 * Captures potion product entities as plain objects, and saves or loads lists of them as
 * GZip-compressed Odin JSON files in the streaming assets folder. The SerializedProductData
 * constructor reads a product entity's potion, price tag, bottle and attribute data, along with
 * the recipe component and ingredient buffer of its recipe entity. SaveProducts wraps a list in a
 * SerializedPotionList and writes it, and LoadProducts reverses that. BottleData.ToBottle and
 * RecipeData.ToRecipeDraft turn loaded nested data back into runtime Bottle and RecipeDraft
 * values.
 */
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using OdinSerializer;
using OdinSerializer.Utilities;
using System.IO.Compression;

/// <summary>
/// Gives the saved JSON a single root object with a Products member, which both SaveProducts and
/// LoadProducts rely on.
/// </summary>
public class SerializedPotionList
{
    public List<SerializedProductData> Products;
}

public class SerializedProductData
{
    public class BottleData
    {
        public float BottleCost;
        public float CapCost;
        public float TrinketCost;

        public bool BodyOnTop;    
        public string BodySprite;
        public string NeckSprite;
        public string CapSprite;
        public string DecalSprite;

        /// <summary>
        /// Copies every field one to one, the reverse of the bottle capture in the
        /// SerializedProductData constructor.
        /// </summary>
        public Bottle ToBottle()
        {
            return new Bottle
            {
                BottleCost = this.BottleCost,
                CapCost = this.CapCost,
                TrinketCost = this.TrinketCost,
                BodyOnTop = this.BodyOnTop,
                BodySprite = this.BodySprite,
                NeckSprite = this.NeckSprite,
                CapSprite = this.CapSprite,
                DecalSprite = this.DecalSprite
            };
        }
    }

    public class RecipeData
    {
        public System.Guid BaseRecipeId;
        
        public float Potency;
        public float Toxicity;

        public List<InventoryUnit> Ingredients;
        public List<PotionAttribute> Attributes;

        /// <summary>
        /// BaseRecipeId becomes RecipeId, and both lists are copied so edits to the draft never
        /// touch this data; a null list here makes the List constructor throw
        /// ArgumentNullException.
        /// </summary>
        public RecipeDraft ToRecipeDraft()
        {
            return new RecipeDraft
            {
                RecipeId = this.BaseRecipeId,
                Potency = this.Potency,
                Toxicity = this.Toxicity,
                Ingredients = new List<InventoryUnit>(Ingredients),
                AllAttributes = new List<PotionAttribute>(Attributes)            
            };
        }
    }

    public string PotionName; 
    
    public int Price;
    public int PricePoint;
    public PriceSegment PriceRange;

    public BottleData Bottle;
    public RecipeData Recipe;

    /// <summary>
    /// Reads from the default world's EntityManager, so the product must still exist and carry
    /// Potion, Shop.PriceTag, Bottle and a PotionAttribute buffer, or the lookups throw.
    /// </summary>
    public SerializedProductData(Entity product)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potionData = entityManager.GetComponentData<Potion>(product);
        
        var priceData = entityManager.GetComponentData<Shop.PriceTag>(product);
        
        // Potency, toxicity and ingredients come from the recipe entity found through the potion's
        // RecipeId, while attributes come from the product entity itself.
        var recipeEntity = Inventory.Database.GetUnit(potionData.RecipeId).entity;
        var recipeData = entityManager.GetComponentData<Recipe>(recipeEntity);
        var inventoryUnits = entityManager.GetBuffer<InventoryUnit>(recipeEntity);
        var attrs = entityManager.GetBuffer<PotionAttribute>(product);

        var bottleData = entityManager.GetComponentData<Bottle>(product);

        this.PotionName = potionData.Name.ToString();
        
        this.Price = priceData.Price;
        this.PricePoint = priceData.PricePoint;
        this.PriceRange = potionData.PriceRange;
        
        this.Bottle = new BottleData
        {
            BottleCost = bottleData.BottleCost,
            CapCost = bottleData.CapCost,
            TrinketCost = bottleData.TrinketCost,
            
            BodyOnTop = bottleData.BodyOnTop,
            
            BodySprite = bottleData.BodySprite.ToString(),
            NeckSprite = bottleData.NeckSprite.ToString(),
            CapSprite = bottleData.CapSprite.ToString(),
            DecalSprite = bottleData.DecalSprite.ToString()
        };
        
        this.Recipe = new RecipeData
        {
            BaseRecipeId = recipeData.BaseRecipeId,
            
            Potency = recipeData.Potency,
            Toxicity = recipeData.Toxicity,
            
            Ingredients = new List<InventoryUnit>(inventoryUnits.AsNativeArray()),
            Attributes = new List<PotionAttribute>(attrs.AsNativeArray())
        };
    }

    public static bool SaveProducts(string filename, List<SerializedProductData> products)
    {
        var path = Path.Combine(Application.streamingAssetsPath, filename);
        // The extension is always replaced, so both "rivals" and "rivals.json" are written as
        // rivals.bytes.
        path = Path.ChangeExtension(path, "bytes");

        var potionList = new SerializedPotionList()
        {
            Products = products
        };
        
        try
        {
            // Nested disposal closes the GZip stream first, which writes its last compressed
            // block, and only then closes the file.
            using (var fs = File.Create(path))
            {
                using (var gs = new GZipStream(fs, CompressionMode.Compress))
                {
                    using (var resolver = Cache<SerializationContext>.Claim())
                    {
                        resolver.Value.Config.SerializationPolicy = SerializationPolicies.Everything;
                        resolver.Value.Config.DebugContext.LoggingPolicy = LoggingPolicy.LogWarningsAndErrors;                                             
                        // The object is serialized to JSON text and then compressed, so the file
                        // on disk holds GZip data, not readable JSON.
                        var bytes = SerializationUtility.SerializeValue(potionList, DataFormat.JSON, resolver);
                        gs.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            Debug.Log($"Saved product to {filename}");
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Error saving products: {e.Message}");
            // Any failure, including a file that cannot be created, is logged and reported as
            // false instead of being thrown.
            return false;
        }
        
        
        return true;
    }

    public static List<SerializedProductData> LoadProducts(string filename)
    {
        var path = Path.Combine(Application.streamingAssetsPath, filename);
        path = Path.ChangeExtension(path, "bytes");

        // A missing file is logged and yields null, so callers must check the result before using
        // it.
        if (!File.Exists(path))
        {
            Debug.LogError("LoadProducts: File not found: " + path);
            return null;
        }
        
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            using (var mem = new MemoryStream())
            {
                using (var gs = new GZipStream(file, CompressionMode.Decompress))
                {
                    // The whole payload is buffered and rewound, because CopyTo leaves the
                    // position at the end and deserialization reads from the current position.
                    gs.CopyTo(mem);
                    mem.Seek(0, SeekOrigin.Begin);

                    using (var resolver = Cache<DeserializationContext>.Claim())
                    {
                        resolver.Value.Config.SerializationPolicy = SerializationPolicies.Everything;
                        resolver.Value.Config.DebugContext.LoggingPolicy = LoggingPolicy.LogWarningsAndErrors;
                        // Only deserialization errors are caught and turned into null; errors
                        // while opening or decompressing the file reach the caller.
                        try
                        {
                            var potionList = SerializationUtility.DeserializeValue<SerializedPotionList>(mem, DataFormat.JSON, resolver);
                            return potionList.Products;
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogError(e);
                            return null;
                        }
                    }
                }
            }
        }
    }
}
