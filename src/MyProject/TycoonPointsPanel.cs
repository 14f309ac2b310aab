/*
 * Shows the player's tycoon point total every frame and, while the pointer hovers, a summary
 * breaking down daily generation. Pointer enter fades the summary in unless popups are blocked,
 * and pointer exit fades it out. While the summary is visible, Update rebuilds its text each
 * frame. The text draws on the game state, the happy-customer buffer on the game state entity, and
 * the market segment leader buffer.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System.Text;

public class TycoonPointsPanel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TextMeshProUGUI pointsText;

    public GameObject summaryPanel;
    public TextMeshProUGUI summaryText;

    private void Update()
    {
        if (GameManager.IsInitialized)
        {
            GameState state = GameManager.Singletons.Get<GameState>();
            pointsText.text = state.GetTycoonPoints().ToString();

            if(summaryPanel != null && summaryPanel.activeInHierarchy)
            {
                UpdateSummaryText();
            }
        }
    }

    public void OnPointerEnter(PointerEventData data)
    {
        if (!GameManager.UIManager.BlockPopups)
        {
            if (summaryPanel != null)
            {
                summaryPanel.GetComponent<PanelFader>().Show(true);
                UpdateSummaryText();
            }
        }
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (summaryPanel != null)
        {
            summaryPanel.GetComponent<PanelFader>().Show(false);
        }
    }

    private void UpdateSummaryText()
    {
        GameState state = GameManager.Singletons.Get<GameState>();
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        StringBuilder text = new StringBuilder();
        text.Append(string.Format("{0} {1}\n", Localize.GetText("TycoonPoints/Available"), state.GetTycoonPoints()));
        
        TycoonPointBonuses bonuses;
        // Starts zeroed and is filled through ref by CalculatePointsPerDay, giving the per-source
        // amounts listed below.
        bonuses = default(TycoonPointBonuses);

        DynamicBuffer<RecentHappyCustomer> customers = manager.GetBuffer<RecentHappyCustomer>(GameManager.Instance.GetGameStateEntity());

        float pointsPerDay = UpdateTycoonPoints.CalculatePointsPerDay(ref bonuses);

        // Displayed daily generation is the calculated rate plus one point per recent happy
        // customer, rounded; a rate of 12 with 3 customers shows 15.
        text.Append(string.Format("{0} {1}\n", Localize.GetText("TycoonPoints/DailyGeneration"), Utils.RoundToInt(pointsPerDay + customers.Length)));
        if (bonuses.AdminSkill > 0)
        {
            string skillText = Localize.FormatText("TycoonPoints/ManagementSkill", bonuses.AdminSkill);
            // Each bonus line is added only when its amount is positive, indented and colored to
            // set it apart from the two headline figures.
            text.AppendFormat("<color=#3d5727>    {0}</color>\n", skillText);
        }

        int perks = Utils.RoundToInt(bonuses.Perks);
        if (perks > 0)
        {
            string perksText = Localize.FormatText("TycoonPoints/Perks", perks);
            text.AppendFormat("<color=#3d5727>    {0}</color>\n", perksText);
        }

        float marketLeadBonus = 0.0f;
        DynamicBuffer<MarketSegmentLeader> segmentLeaders = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateMarketSegmentLeaders>().GetLeaderBuffer();
        Entity player = GameState.GetPlayerEntity(0);
        // Adds the configured bonus once for each segment led by player 0; leading two segments
        // with a bonus of 5 gives 10.
        foreach (var item in segmentLeaders)
        {
            if (item.Player == player)
            {
                marketLeadBonus += GameManager.Config.resources.segmentLeaderTycoonPointsBonus;
            }
        }

        if (marketLeadBonus > 0)
        {
            string leaderText = Localize.FormatText("TycoonPoints/MarketLeadership", marketLeadBonus);
            text.AppendFormat("<color=#3d5727>    {0}</color>\n", leaderText);
        }

        if (customers.Length > 0)
        {
            string customerText = Localize.FormatText("TycoonPoints/HappyCustomers", customers.Length);
            text.AppendFormat("<color=#3d5727>    {0}</color>\n", customerText);
        }

        if (bonuses.RoomContent > 0)
        {
            string contentText = Localize.FormatText("TycoonsPoints/Artifacts", bonuses.RoomContent);
            text.AppendFormat("<color=#3d5727>    {0}</color>\n", contentText);
        }

        summaryText.text = text.ToString();
    }
}
