/*
 * Queues notice banners in a dynamic buffer on a singleton entity and shows them one at a time.
 * ShowBanner appends to the buffer. Each OnUpdate, when no banner is active and neither the
 * alchemy view nor the research tree is visible, creates the banner prefab for the first entry and
 * then removes that entry. _banner marks the active banner. NoticeBanner clears it through
 * OnHideBanner; this system clears it itself, after an immediate hide, when a blocking view opens
 * or a save is loaded.
 */
using DG.Tweening;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;

[UpdateInGroup(typeof(UIUpdateGroup))]
public class NoticeBannerSystem : SystemBase
{
    /// <summary>
    /// Static so the static ShowBanner can reach the singleton buffer; it is set in OnCreate.
    /// </summary>
    private static EntityQuery _query;
    private NoticeBanner _banner = null;
    
    protected override void OnCreate()
    {
        _query = GetEntityQuery(ComponentType.ReadOnly<PendingNoticeBanner>());
        GameManager.Instance.OnInitialized += AddLoadHook;
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        if (GameManager.UIManager.alchemyView.IsVisible || GameManager.UIManager.researchTree.IsVisible)
        {
            if (_banner != null)
            {
                _banner.Hide(true);
                _banner = null;
            }

            return;
        }
        
        if (_banner != null)
        {
            return;
        }

        var buffer = GetBuffer<PendingNoticeBanner>(_query.GetSingletonEntity());

        if (buffer.Length == 0)
        {
            return;
        }
        
        var banner = buffer[0];

        _banner = Addressables.InstantiateAsync("UI/NoticeBanner").WaitForCompletion().GetComponent<NoticeBanner>();
        _banner.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _banner.Show(banner);
        
        buffer.RemoveAt(0);
    }

    public void OnHideBanner()
    {
        _banner = null;
    }

    public static void ShowBanner(PendingNoticeBanner banner)
    {
        World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<PendingNoticeBanner>(_query.GetSingletonEntity()).Add(banner);
    }
    
    private void AddLoadHook()
    {
        GameManager.Instance.OnInitialized -= AddLoadHook;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }
    
    private void OnAfterLoad(EntityManager manager)
    {
        if (_banner != null)
        {
            _banner.Hide(true);
            _banner = null;
        }
    }
}
