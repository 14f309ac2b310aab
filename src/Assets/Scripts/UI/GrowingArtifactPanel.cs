/*
 * Shows the panel for a growing-artifact machine. It displays the allowed recipe's name with
 * current and target growth, a status line, and either a choose-potion button or the selected
 * potion's icon. A click opens a potion picker limited to the artifact's allowed base recipe.
 * Picking a potion calls GrowingArtifact.ChangePotion and sets NeedsUpdate, so the next
 * UpdateContents redraws.
 */
using static Database;
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Entities;
using UnityEngine;

public class GrowingArtifactPanel : EquipmentPanel, IHideable
{
    public GameObject potionPickerPrefab;

    public override void UpdateContents(EntityManager manager)
    {
        base.UpdateContents(manager);

        var growing = manager.GetComponentData<GrowingArtifact>(Entity);
        // The button and icon are only refreshed when the panel was flagged or the component
        // reports a state change.
        if (!NeedsUpdate && !growing.StateChanged)
        {
            return;
        }
        var hasPotion = growing.SelectedPotion.ItemId != Guid.Empty;
        // A finished artifact hides both controls. Otherwise the button shows until a potion is
        // chosen, and then the potion icon takes its place.
        if (manager.HasComponent<GrowingArtifact.Finished>(Entity))
        {
            // hide button if done
            buttonText.gameObject.SetActive(false);
            potionIconBg.SetActive(false);
        }
        else
        {
            buttonText.gameObject.SetActive(!hasPotion);
            potionIconBg.SetActive(hasPotion);
        }

        if (hasPotion)
        {
            // The sprite is refreshed whenever a potion is set, even if its background is hidden
            // for a finished artifact.
            var item = Inventory.Database.GetUnit(growing.SelectedPotion.ItemId);
            potionIcon.sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(item.entity, false);
        }
    }

    protected override string BuildMachineText(EntityManager manager, Entity product)
    {
        StringBuilder sb = new StringBuilder();
        GrowingArtifact growing = manager.GetComponentData<GrowingArtifact>(Entity);
        PotionRecipe recipe = Database.GetItem<PotionRecipe>(growing.AllowedBaseRecipeId);
        string name = recipe.LocalizedName;
        // The product line is written straight to productText, and only the status part is
        // returned. Growth values are truncated, so 12.7 of 50 shows as "12/50".
        productText.text = string.Format("{0} {1}/{2}\n", name, (int)growing.Growth, (int)growing.TargetGrowth);
        if (manager.HasComponent<GrowingArtifact.Finished>(Entity))
        {
            return sb.ToString();
        }
        // Waiting for input takes precedence over waiting for an operator.
        if (manager.HasComponent<Equipment.WaitingForInput>(Entity))
        {
            sb.Append(Localize.GetText("UI/WaitingForMaterials"));
        }
        else if (manager.HasComponent<Equipment.NeedsOperator>(Entity) && !manager.HasComponent<Equipment.HasOperator>(Entity))
        {
            string waitingText = Localize.GetText("Equipment/WaitingForOperator");
            if (manager.HasComponent<Equipment.RequiredSkill>(Entity))
            {
                Equipment.RequiredSkill skill = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
                waitingText = waitingText.Replace("{Rank}", Worker.GetWorkerRankText(skill.MinimumLevel));
                waitingText = waitingText.Replace("{WorkerType}", Worker.GetWorkerSkillText(skill.Skill));
                // The operator message is appended only inside the RequiredSkill branch.
                sb.Append(waitingText);
            }
        }

        return sb.ToString();
    }

    public override void OnClick()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var growing = manager.GetComponentData<GrowingArtifact>(Entity);
        var equipmentTransform = (RectTransform)transform;

        CabinetPotionPicker potionPicker = Instantiate(potionPickerPrefab).GetComponent<CabinetPotionPicker>();
        potionPicker.transform.SetParent(transform.parent, false);
        potionPicker.AllowedBaseRecipes = new List<Guid>() { growing.AllowedBaseRecipeId };
        potionPicker.OnPotionSelected = OnPotionSelected;
        potionPicker.title.text = Localize.GetText("CabinetPanelList/ChoosePotion");

        // The picker shares this panel's parent and opens at this panel's anchored position.
        potionPicker.Show(equipmentTransform.anchoredPosition, true, false);
    }

    private void OnPotionSelected(Guid potionId)
    {
        GrowingArtifact.ChangePotion(Entity, potionId);
        // Forces the next UpdateContents past its early-return check.
        NeedsUpdate = true;
    }
}
