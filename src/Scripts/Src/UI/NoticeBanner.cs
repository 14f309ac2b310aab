/*
 * Shows one queued notice as an animated popup banner. Show sets a localized title and a smaller
 * subtitle, then picks one of three coroutine paths from the PendingNoticeBanner contents. A goal
 * id leads to ShowRewards, a first nested key leads to ShowNested, and anything else simply waits.
 * The first two both pass a list of text keys to ShowNestedText, which spawns one addon line per
 * key below the banner. Each path ends in WaitAndHide and SlowHide, which fade the addons out,
 * release the banner instance and call NoticeBannerSystem.OnHideBanner so the next queued banner
 * can appear.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AddressableAssets;
using TMPro;
using Unity.Collections;
using Unity.Entities;

public class NoticeBanner : MonoBehaviour
{
    /// <summary>
    /// Seconds the banner stays up after Show, or after the last addon has appeared, before hiding
    /// starts.
    /// </summary>
    public float Duration = 8f;
    public float animationDuration;
    public AssetReference addonPrefab;
    /// <summary>
    /// Anchored Y of the first addon. Each later addon sits addonLayoutSize lower, so a start of
    /// -60 and a size of 40 give -60, -100 and -140.
    /// </summary>
    public float addonStartY;
    public float addonLayoutSize;
    public float addonInitialDelay;
    public float addonDelay;
    public float addonHideDelay;
    public TextMeshProUGUI text;

    /// <summary>
    /// Filled by ShowNestedText. HideAddons removes each addon from this list inside its fade-out
    /// callback.
    /// </summary>
    private List<GameObject> _addons = new List<GameObject>();

    public void Show(PendingNoticeBanner banner)
    {
        GetComponent<PanelFader>().Show(true);
        
        // Grows the banner horizontally from zero width, overshooting slightly with OutBack.
        transform.DOScaleX(1f, animationDuration).From(0f).SetEase(Ease.OutBack);

        string a = FormatText(banner.TitleKey, banner.TitleValue);
        // With no subtitle key, b is empty, but the line break and size tag below are still added.
        string b = banner.SubtitleKey.IsEmpty ? "" : FormatText(banner.SubtitleKey, banner.SubtitleValue);
        
        text.text = a+"\n<size=-10>"+b+"</size>";
        
        AudioManager.PlayAudio("ui_progress_promotion_goal_line");
        
        // Goals
        if (banner.GoalId != System.Guid.Empty)
        {
            StartCoroutine(ShowRewards(banner));
        }
        else if (!banner.NestedKey1.IsEmpty)
        {
            StartCoroutine(ShowNested(banner));
        }
        else
        {
            StartCoroutine(WaitAndHide());
        }
    }

    /// <summary>
    /// With no value, the key is localized if it is known and otherwise returned as is. With a
    /// value, the value is localized when it is itself a key, then passed with the raw key text to
    /// Localize.FormatText.
    /// </summary>
    private string FormatText(FixedString128 text, FixedString128 valueText) 
    {
        if (valueText.IsEmpty)
        {
            string key = text.ToString();
            
            if (Localize.ContainsKey(key))
            {
                return Localize.GetText(key);
            }

            return key;
        }

        string variable = valueText.ToString();
            
        if (Localize.ContainsKey(variable))
        {
            variable = Localize.GetText(variable);
        }

        return Localize.FormatText(text.ToString(), variable);
    }

    /// <summary>
    /// The immediate path skips the staggered addon fade: it releases every addon at once and fades
    /// the banner. NoticeBannerSystem uses it when a blocking view opens or after a load.
    /// </summary>
    public void Hide(bool immediate=false)
    {
        if (immediate)
        {
            foreach (GameObject addon in _addons)
            {
                Addressables.ReleaseInstance(addon);
            }
            GetComponent<PanelFader>().Show(false, () => Addressables.ReleaseInstance(gameObject));
            // Clears the system's active banner so its next update can create the next queued one.
            World.DefaultGameObjectInjectionWorld.GetExistingSystem<NoticeBannerSystem>().OnHideBanner();
        }
        else
        {
            StartCoroutine(SlowHide());
        }
    }

    /// <summary>
    /// Waits for HideAddons to fade every addon before fading the banner itself. The instance is
    /// released only when that fade's callback runs.
    /// </summary>
    private IEnumerator SlowHide()
    {
        yield return HideAddons();
        
        GetComponent<PanelFader>().Show(false, () => Addressables.ReleaseInstance(gameObject));
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<NoticeBannerSystem>().OnHideBanner();
    }

    IEnumerator ShowRewards(PendingNoticeBanner banner)
    {
        // The goal's RewardTexts become the addon keys, and its DescriptionEntries become the
        // variable table for expanding placeholders in them. Dictionary.Add throws if two entries
        // share a key.
        Database.Goal goal = Database.GetItem<Database.Goal>(banner.GoalId);
            
        if (goal.RewardTexts.Count > 0)
        {
            List<string> allKeys = new List<string>();
            Dictionary<string, string> values = new Dictionary<string, string>();

            for (int i = 0; i < goal.DescriptionEntries.Count; i++)
            {
                values.Add(goal.DescriptionEntries[i].Key, goal.DescriptionEntries[i].Value);
            }
            
            for (int i = 0; i < goal.RewardTexts.Count; i++)
            {
                allKeys.Add(goal.RewardTexts[i]);
            }

            yield return ShowNestedText(banner, allKeys, values);
        }
        else
        {
            yield return WaitAndHide();
        }
    }
    
    /// <summary>
    /// Collects up to three keys in order and skips empty ones. No variables are supplied, so the
    /// values table stays empty.
    /// </summary>
    IEnumerator ShowNested(PendingNoticeBanner banner)
    {
        List<string> allKeys = new List<string>();
        Dictionary<string, string> values = new Dictionary<string, string>();

        if (!banner.NestedKey1.IsEmpty)
        {
            allKeys.Add(banner.NestedKey1.ToString());
        }
        if (!banner.NestedKey2.IsEmpty)
        {
            allKeys.Add(banner.NestedKey2.ToString());
        }

        if (!banner.NestedKey3.IsEmpty)
        {
            allKeys.Add(banner.NestedKey3.ToString());
        }
        
        yield return ShowNestedText(banner, allKeys, values);
    }

    IEnumerator ShowNestedText(PendingNoticeBanner banner, IEnumerable<string> entries, Dictionary<string, string> values)
    {
        yield return new WaitForSeconds(addonInitialDelay);

        float y = addonStartY;

        foreach (string entry in entries)
        {
            // WaitForCompletion blocks until the addon prefab is instantiated, so each addon can
            // be positioned and filled right away.
            GameObject instance = Addressables.InstantiateAsync(addonPrefab).WaitForCompletion();
            instance.transform.SetParent(transform, false);
            ((RectTransform) instance.transform).anchoredPosition = new Vector2(0, y);
                
            instance.GetComponent<PanelFader>().Show(true);
            instance.transform.DOScaleX(1f, 0.3f).From(0f).SetEase(Ease.OutBack);

            _addons.Add(instance);
                
            // A known key is localized; otherwise the entry text itself is shown. Variables are
            // expanded afterwards.
            string str = Localize.ContainsKey(entry) ? Localize.GetText(entry) : entry;
            str = Utils.ExpandVariables(str, values);

            instance.GetComponentInChildren<TextMeshProUGUI>().text = str;
            y -= addonLayoutSize;

            yield return new WaitForSeconds(addonDelay);
        }
        
        yield return WaitAndHide();
    }
    
    IEnumerator HideAddons()
    {
        if (_addons.Count > 0)
        {
            // Fades addons from the newest, lowest one back to the first, pausing addonHideDelay
            // between each.
            for (int i = _addons.Count-1; i >= 0; i--)
            {
                GameObject addon = _addons[i];
                addon.GetComponent<PanelFader>().Show(false, () =>
                {
                    _addons.Remove(addon);
                    Addressables.ReleaseInstance(addon);
                });
                yield return new WaitForSeconds(addonHideDelay);
            }
        }
    }

    private IEnumerator WaitAndHide()
    {
        yield return new WaitForSeconds(Duration);
            
        yield return SlowHide();
    }

    /// <summary>
    /// Lets the player dismiss the banner early through the same staggered hide.
    /// </summary>
    public void OnClick()
    {
        StartCoroutine(SlowHide());
    }
}
