/*
 * Shows which potion a city-spirit entity is bound to and lets the player change it, in a UI panel
 * placed over the entity. Show flags the panel dirty. UpdateContents then reads the entity's
 * MoonlightCitySpirit component and shows either an empty state with a select button or the bound
 * potion's icon, name, price range and base recipe. OnButtonClicked opens a potion picker whose
 * callback, OnPotionSelected, moves the Artifact_CitySpirit attribute modifier in the shared
 * ProductModifiers buffer from the old potion to the new one, stores the new id on the component
 * and flags the panel dirty again.
 */
using System;
using static Equipment;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class MoonlightCitySpiritPanel : EntityUIPanel, IHideable
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI potionText;
    public TextMeshProUGUI descriptionText;
    public GameObject selectButton;
    public GameObject potionButton;
    public Image potionImage;
    public GameObject potionPickerPrefab;

    /// <summary>
    /// Copy of the component's PotionId, refreshed on each content rebuild; OnPotionSelected uses
    /// it to ignore a repeat choice and to find which modifier to remove.
    /// </summary>
    Guid _selectedPotionId;
    
    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);
        // Without this flag, UpdateContents returns early and the panel's text is never filled in.
        NeedsUpdate = true;
    }

    public override void UpdatePosition()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var translation = manager.GetComponentData<Unity.Transforms.Translation>(Entity);
        var constructionData = manager.GetComponentData<ConstructionData>(Entity);
        // Anchors the panel at the top edge of the construction, half its height above the
        // translation; for example, a Size.y of 4 at y = 10 gives y = 12.
        var pos = new Vector3(translation.Value.x, translation.Value.y + constructionData.Size.y / 2f, 0);
        var panelTransform = (RectTransform)transform;
        var viewportPos = RectTransformUtility.WorldToScreenPoint(Camera.main, pos);
        // Converts the screen point into the parent rect's local space, so the anchored position
        // matches the entity on screen.
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, viewportPos, null, out var anchoredPos);
        panelTransform.anchoredPosition = anchoredPos;
    }

    public override void UpdateContents(EntityManager manager)
    {
        // Contents are rebuilt only when flagged, so this work runs after Show or after a
        // selection, not every frame.
        if (!NeedsUpdate)
        {
            return;
        }

        var entityPrefab = manager.GetComponentData<EntityPrefab>(Entity);
        title.text = Localize.GetText(entityPrefab.PrefabName + "/Name");

        var citySpirit = manager.GetComponentData<MoonlightCitySpirit>(Entity);
        _selectedPotionId = citySpirit.PotionId;

        // Guid.Empty means no potion is bound, so the potion button is hidden and the select
        // button is offered instead.
        if (citySpirit.PotionId == Guid.Empty)
        {
            potionText.text = "";
            descriptionText.text = "";
            potionButton.SetActive(false);
            selectButton.SetActive(true);
            return;
        }

        // The potion's component data sits on the entity behind its inventory database unit.
        var potionUnit = Inventory.Database.GetUnit(citySpirit.PotionId);
        var potion = manager.GetComponentData<Potion>(potionUnit.entity);
        var baseRecipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);

        potionImage.sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(potionUnit.entity, false);
        potionText.text = potion.Name.ToString();
        descriptionText.text = potion.GetLocalizedPriceRange() + " " + baseRecipe.LocalizedName;
        potionButton.SetActive(true);
        selectButton.SetActive(false);
    }

    public void OnButtonClicked()
    {
        var picker = Instantiate(potionPickerPrefab).GetComponent<CabinetPotionPicker>();
        picker.transform.SetParent(transform.parent, false);
        picker.OnPotionSelected = OnPotionSelected;
        picker.title.text = Localize.GetText("CabinetPanelList/ChoosePotion");
        
        var t = (RectTransform)transform;
        picker.Show(t.anchoredPosition, true);
    }

    public void OnPotionSelected(Guid potionId)
    {
        if (potionId == _selectedPotionId)
        {
            return;
        }

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        // Remove attribute from old
        var modifierEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
        var productModifiers = manager.GetBuffer<ProductAttributeModifier>(modifierEntity);

        if (_selectedPotionId != Guid.Empty)
        {
            // Only the first matching modifier is removed; breaking right after RemoveAt also
            // means no element is skipped when later entries shift down to index i.
            for (var i = 0; i < productModifiers.Length; i++)
            {
                var modifier = productModifiers[i];

                if (modifier.ProductId == _selectedPotionId && modifier.Attribute.Tag == PotionTag.Artifact_CitySpirit)
                {
                    productModifiers.RemoveAt(i);
                    break;
                }
            }
        }

        // Add attribute to new
        if (potionId != Guid.Empty)
        {
            var gameState = GameManager.Instance.GetGameState();

            // The post-increment takes the current serial number as this modifier's id and
            // advances the counter; SetGameState below writes the advanced state back.
            var attributeId = gameState.SerialNumber++;
            var newAttribute = new PotionAttribute
            {
                Tag = PotionTag.Artifact_CitySpirit,
                Weight = 1,
            };
            productModifiers.Add(new ProductAttributeModifier
            {
                Id = attributeId,
                ProductId = potionId,
                Attribute = newAttribute
            });

            GameManager.Instance.SetGameState(gameState);
        }

        // The component is a copy, so the new id only persists once SetComponentData writes it
        // back.
        var citySpirit = manager.GetComponentData<MoonlightCitySpirit>(Entity);
        citySpirit.PotionId = potionId;
        manager.SetComponentData(Entity, citySpirit);

        _selectedPotionId = potionId;

        NeedsUpdate = true;
    }
}
