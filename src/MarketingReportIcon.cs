/*
 * A letter-style icon tied to one marketing campaign by its Id. Initialize plays an intro
 * animation. A click looks the campaign up in the StartMarketingCampaigns query, shows its result
 * dialog and then releases the icon. The campaign is marked as seen right away for plain dialogs.
 * For non-flop results whose action has an accept script, it is marked only after the player
 * accepts and the script is called.
 */
using DG.Tweening;
using Language.Lua;
using System.Globalization;
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using PixelCrushers.DialogueSystem;

public class MarketingReportIcon : LetterIcon
{
    public Guid CampaignId { get; set; }

    public void Initialize(Guid campaignId)
    {
        CampaignId = campaignId;

        var rectTransform = (RectTransform)transform;

        // Scales down from 2x and fades in at the same time over 0.75s (Insert at 0 runs alongside
        // the first step), then shakes the anchored position for 1s. The _tween field comes from
        // LetterIcon.
        _tween = DOTween.Sequence()
            .Append(rectTransform.DOScale(2.0f, 0.75f).From().SetEase(Ease.InQuint))
            .Insert(0f, GetComponent<Image>().DOFade(0.0f, 0.75f).From().SetEase(Ease.InQuint))
            .Append(rectTransform.DOShakeAnchorPos(1.0f, 5, 15, 90, false, true))
            ;
    }

    public void OnClick()
    {
        // Clicks are ignored while a dialogue conversation is running, and the icon stays in
        // place.
        if (DialogueManager.IsConversationActive)
            return;

        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var campaignQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>().campaignQuery;
        // Both Temp arrays are disposed when the method exits, through the using declarations.
        using var campaignEntities = campaignQuery.ToEntityArray(Allocator.Temp);
        using var campaignData = campaignQuery.ToComponentDataArray<MarketingCampaign>(Allocator.Temp);
        for (int i = 0; i < campaignEntities.Length; i++)
        {
            if (campaignData[i].Id == CampaignId)
            {
                var campaign = campaignData[i];
                // ShowReport returns true for an informational dialog. It returns false when
                // marking must wait for the accept callback.
                if (ShowReport(campaign, campaignEntities[i], entityManager.HasComponent<LaunchMarketing>(campaignEntities[i])))
                {
                    campaign.PlayerHasSeenResult = true;
                    entityManager.SetComponentData(campaignEntities[i], campaign);
                }
            }
        }

        // The icon is released after every click that gets past the conversation check, whether or
        // not a matching campaign was found.
        Addressables.ReleaseInstance(gameObject);
    }

    private bool ShowReport(MarketingCampaign c, Entity campaign, bool isLaunchMarketing)
    {
        string dialogText;
        if (isLaunchMarketing)
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            Guid productId = entityManager.GetComponentData<LaunchMarketing>(campaign).ProductId;
            dialogText = LaunchMarketingAction.BuildLaunchDialogText(c, productId);
        }
        else
        {
            dialogText = MarketingCampaign.BuildDialogText(c);
        }

        Database.MarketingAction action = Database.GetItem<Database.MarketingAction>(c.ActionId);
        // The result enum name forms the localization key, and the text is then title-cased using
        // the current locale's culture.
        string result = Localize.GetText("Marketing/Result/" + c.Result.ToString());
        result = new CultureInfo(Localize.GetCurrentLocaleCode()).TextInfo.ToTitleCase(result);

        // Launch campaigns, and actions whose DeskType includes the Marketing flag, get a plain OK
        // dialog titled with the worker's name.
        if (isLaunchMarketing || (action.DeskType & OfficeDeskType.Marketing) != 0)
        {
            GameManager.UIManager.notificationDialogue.ShowDialogue(null, c.WorkerName.ToString(), null, dialogText, Localize.GetText("UI/Ok"), isLaunchMarketing);
            return true;
        }
        else
        {
            // Get credits, apply something
            string buttonText = $"{action.LocalizedName}{Localize.GetColon()} {result}!";
            // The Accept/Cancel dialog appears only for a result other than Flop when the action
            // names an accept script. Otherwise the code falls through to an OK dialog titled with
            // the action and result.
            if (c.Result != MarketingCampaign.ResultType.Flop && string.IsNullOrEmpty(action.AcceptButtonScript) == false)
            {
                LuaTable scriptTable = c.GetLuaData();
                // CreditsRequired is read from the campaign's Lua data and truncated to an int,
                // with 0 when the key is absent.
                int creditsRequired = scriptTable.ContainsKey(new LuaString("CreditsRequired")) ? (int)((LuaNumber)scriptTable.GetValue("CreditsRequired")).Number : 0;
                GameManager.UIManager.notificationDialogue.ShowDialogue(null, buttonText, null, dialogText, Localize.GetText("UI/Accept"), Localize.GetText("UI/Cancel"), creditsRequired, () =>
                {
                    // The script name is looked up as a global in the Lua environment. If that
                    // value is not a function, nothing runs and the campaign stays unmarked.
                    if (PixelCrushers.DialogueSystem.Lua.Environment.GetValue(action.AcceptButtonScript) is LuaFunction function)
                    {
                        LuaTable table = c.GetLuaData();
                        try
                        {
                            function.Invoke(table);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError("Error in marketing script " + action.AcceptButtonScript + ": " + ex);
                        }
                        finally
                        {
                            // In the finally block, the campaign is marked seen even if the script
                            // throws. The captured copy c is written back to the entity.
                            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                            c.PlayerHasSeenResult = true;
                            entityManager.SetComponentData(campaign, c);
                        }
                    }
                });
                return false;
            }
            else
            {
                GameManager.UIManager.notificationDialogue.ShowDialogue(null, buttonText, null, dialogText, Localize.GetText("UI/Ok"), isLaunchMarketing);
            }
            return true;
        }
    }
}
