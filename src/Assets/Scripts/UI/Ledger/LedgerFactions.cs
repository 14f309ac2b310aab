/*
 * Builds the ledger's two-page faction view. Page 0 lists a faction's VIP characters and how many
 * of them endorse. Page 1 shows that faction's customer numbers, a three-slice pie of bulk,
 * regular and premium shares, and current potion demands. GetFactions reads actors and their Lua
 * fields from the Dialogue System database into _factionsData, grouped by faction. GetCustomers
 * reads ClientGroup and modifier buffers from the game-state ECS entity into _factionsCustomer,
 * keyed by localized group name. UpdateElements renders whichever page the LedgerElementManager
 * reports, using _factionsIndex to pick the faction, and ChangeFactionIndex moves that index and
 * redraws.
 */
using System;
using System.Collections.Generic;
using Galaxy;
using UnityEngine;
using UnityEngine.Localization.Settings;
using TMPro;
using UnityEngine.UI;

using DG.Tweening;
using PixelCrushers.DialogueSystem;
using Unity.Entities;

using UnityEngine.Assertions;

public class LedgerFactionsPanel : MonoBehaviour, ILedgerPanel
{
    /// <summary>
    /// Shown only on page 0, while customerPanel is shown only on page 1; UpdateElements toggles
    /// both on every redraw.
    /// </summary>
    public GameObject vipPanel;
    public GameObject customerPanel;

    public TextMeshProUGUI factionTitle;
    public TextMeshProUGUI factionEndorsers;
    /// <summary>
    /// Fixed pool of VIP rows; a faction with more VIPs than rows shows only the first
    /// listElements.Count of them after sorting by tier.
    /// </summary>
    public List<LedgerFactionsElement> listElements = new List<LedgerFactionsElement>();

    /// <summary>
    /// One entry per distinct faction string, rebuilt from scratch by GetFactions; _factionsIndex
    /// points into it.
    /// </summary>
    private List<LedgerFactionsList> _factionsData = new List<LedgerFactionsList>();
    /// <summary>
    /// One entry per distinct localized customer-group name, rebuilt by GetCustomers; matched to a
    /// faction by comparing that name with the faction's localized title.
    /// </summary>
    private List<LedgerFactionsCustomer> _factionsCustomer = new List<LedgerFactionsCustomer>();
    /// <summary>
    /// Index of the faction on display; ChangeFactionIndex wraps it at both ends so it stays within
    /// _factionsData while that list is not empty.
    /// </summary>
    private int _factionsIndex;

    public LedgerFactionsCustomerDemand customerDemandPrefab;
    public Transform customerDemandContent;
    public TextMeshProUGUI customerTitle;
    public Tooltip customerTooltip;
    /// <summary>
    /// The three pie lists are read by index: 0 bulk, 1 regular, 2 premium, matching the order the
    /// values are added in UpdateElements.
    /// </summary>
    public List<Image> pieCharts = new List<Image>();
    public List<TextMeshProUGUI> pieTexts = new List<TextMeshProUGUI>();
    public List<Tooltip> pieTooltips = new List<Tooltip>();
    
    ////////////////////////////////////////////////////////////////////////////////
    public bool Initialized { get; private set; }

    public bool IsVisible => gameObject.activeSelf;

    public LedgerElementManager ElementManager { get; private set; }

    public int PageCount { get; private set; }

    ////////////////////////////////////////////////////////////////////////////////
    
    public void Initialize()
    {
        Debug.Log("Initialize ledger: Factions");
        // The element manager is fetched and initialized only on the first call, but faction and
        // customer data are re-read on every call and this panel's manager is made the ledger's
        // current one each time.
        if (!Initialized)
        {
            InitializeManager();
            Initialized = true;
        }
        
        GetFactions();
        GetCustomers();
        ChangeManager();
    }

    public void InitializeManager()
    {
        // Page 0 is the VIP list and page 1 the customer breakdown, as UpdateElements reads
        // CurrentPage.
        PageCount = 2;
        ElementManager = GetComponent<LedgerElementManager>();
        ElementManager.Initialize(PageCount, 0);
    }

    public void ChangeManager()
    {
        // Makes this panel's element manager the shared ledger panel's CurrentManager.
        GameManager.UIManager.ledgerPanel.CurrentManager = ElementManager;
    }

    /// <summary>
    /// Refreshes both data sets before redrawing so the view reflects current dialogue variables
    /// and ECS state.
    /// </summary>
    public void UpdateRoutine()
    {
        GetFactions();
        GetCustomers();
        UpdateElements();
    }

    public void UpdateElements(bool recreate = true)
    {
        vipPanel.SetActive(ElementManager.CurrentPage == 0);
        customerPanel.SetActive(ElementManager.CurrentPage == 1);


        // Rebuilds faction data when the list is empty, before it is indexed by _factionsIndex.
        if (_factionsData.Count == 0)
        {
            GetFactions();
        }
        
        factionTitle.SetText(Localize.GetText(_factionsData[_factionsIndex].titleKey));

        if(ElementManager.CurrentPage == 0)
        {
            bool odd = true;
            // The endorser count is appended to the localization key, so a faction with 2
            // endorsers looks up "Ledger/Factions/Status2".
            factionEndorsers.SetText(Localize.GetText("Ledger/Factions/Status" +_factionsData[_factionsIndex].endorsers));

            // All rows are cleared first so rows beyond this faction's VIP count don't keep a
            // previous faction's data.
            for (int i = 0; i < listElements.Count; i++)
            {
                listElements[i].Clear();
            }
            
            for (int i = 0; i < _factionsData[_factionsIndex].vip.Count; i++)
            {
                if (i < listElements.Count) //just in case the VIP number goes to 6
                {
                    // Unseen VIPs leave their row empty but still flip odd, so the striping stays
                    // tied to row position rather than to how many VIPs are shown.
                    if (_factionsData[_factionsIndex].vip[i].seen)
                    {
                        listElements[i].Initialize(this, _factionsData[_factionsIndex].vip[i], odd);
                        odd = !odd;
                    }
                    else
                    {
                        listElements[i].Clear();
                        odd = !odd;
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < _factionsCustomer.Count; i++)
            {
                // The first customer entry whose localized name equals the faction's localized
                // title is drawn and the loop breaks; with no match, the customer page keeps what
                // it showed before.
                if (_factionsCustomer[i].title == Localize.GetText(_factionsData[_factionsIndex].titleKey))
                {
                    customerTitle.SetText(Localize.FormatText("UI/DailyReport/TotalCustomers", _factionsCustomer[i].potentialCustomers));

                    string popup = "";
                    for (int j = 0; j < _factionsCustomer[i].popup.Count; j++)
                    {
                        // The first line gets no leading line break, so a base-count line plus two
                        // modifier descriptions gives three bulleted lines.
                        popup += Bullet(j != 0) + _factionsCustomer[i].popup[j];
                    }
                    // The tooltip is disabled when there are no lines to show.
                    customerTooltip.enabled = !String.IsNullOrEmpty(popup);
                    customerTooltip.SetText(popup);
                    
                    
                    //Pie Chart
                    List<float> values = new List<float>();
                    values.Add(_factionsCustomer[i].bulkCustomers);
                    values.Add(_factionsCustomer[i].regularCustomers);
                    values.Add(_factionsCustomer[i].premiumCustomers);

                    float temp = 0;
                    // Each fillAmount is a running total of the shares, so bulk 0.5, regular 0.3
                    // and premium 0.2 give fills of 0.5, 0.8 and 1.0.
                    for (int j = 0; j < pieCharts.Count; j++)
                    {
                        temp += FindPercentage(values, j);
                        pieCharts[j].fillAmount = temp;
                    }

                    // Each count is the total times that tier's share, rounded; 40 potential
                    // customers with a bulk share of 0.5 shows 20.
                    pieTexts[0].SetText(Localize.GetText("PotionAttribute/Price_Bulk") + ": " + Mathf.RoundToInt(_factionsCustomer[i].potentialCustomers * _factionsCustomer[i].bulkCustomers).ToString("F0"));
                    pieTexts[1].SetText(Localize.GetText("PotionAttribute/Price_Regular") + ": " + Mathf.RoundToInt(_factionsCustomer[i].potentialCustomers * _factionsCustomer[i].regularCustomers).ToString("F0"));
                    pieTexts[2].SetText(Localize.GetText("PotionAttribute/Price_Premium") + ": " + Mathf.RoundToInt(_factionsCustomer[i].potentialCustomers * _factionsCustomer[i].premiumCustomers).ToString("F0"));

                    for (int j = 0; j < pieTooltips.Count; j++)
                    {
                        string ttT = "";

                        if (j == 0)
                        {
                            ttT = Bullet(false) + Localize.GetText("Ledger/Factions/Customers/PreferBulk");
                            ttT += Bullet() + Localize.GetText("Ledger/Factions/Customers/LimitedBudget");
                            ttT += Bullet() + Localize.GetText("Ledger/Factions/Customers/PlentifulAP");
                        }
                        else if (j == 1)
                        {
                            ttT = Bullet(false) + Localize.GetText("Ledger/Factions/Customers/PreferRegular");
                            ttT += Bullet() + Localize.GetText("Ledger/Factions/Customers/AverageBudget");
                            ttT += Bullet() + Localize.GetText("Ledger/Factions/Customers/AverageAP");
                        }
                        else if (j == 2)
                        {
                            ttT = Bullet(false) + Localize.GetText("Ledger/Factions/Customers/PreferPremium");
                            ttT += Bullet() + Localize.GetText("Ledger/Factions/Customers/LavishBudget");
                            ttT += Bullet() + Localize.GetText("Ledger/Factions/Customers/LimitedAP");
                        }

                        pieTooltips[j].SetText(ttT, PieTooltipTitle(j));
                    }
                    

                    // Removes the previous demand rows before adding new ones; Unity's Destroy
                    // takes effect at the end of the frame.
                    foreach (Transform go in customerDemandContent)
                    {
                        Destroy(go.gameObject);
                    }

                    for (int j = 0; j < _factionsCustomer[i].potionDemands.Count; j++)
                    {
                        // One row per stored demand, in the order GetCustomers sorted them; the
                        // demand tag is used both as a localization key suffix and to choose the
                        // row colour.
                        var potionRecipe = Database.GetItem<Database.PotionRecipe>(_factionsCustomer[i].potionDemands[j].BaseRecipeId);
                        var go = Instantiate(customerDemandPrefab, customerDemandContent);
                        if (go == null) continue;
                        go.Initialize(potionRecipe.LocalizedName.ToString(),Localize.GetText("PotionAttribute/" + _factionsCustomer[i].potionDemands[j].DemandTag.ToString()), DemandColor(_factionsCustomer[i].potionDemands[j].DemandTag));
                    }
                    break;
                }
            }

            
        }

        // Sets the graphic state of two tutorial barks according to which page is open.
        if (ElementManager.CurrentPage == 0)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_13B.3", 1);
            GameManager.Tutorial.SetBarkGraphicState("TB_13B.4", 1);
        }
        else if (ElementManager.CurrentPage == 1)
        {
            GameManager.Tutorial.SetBarkGraphicState("TB_13B.3", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_13B.4", 0);
        }
    }

    /// <summary>
    /// Maps a demand tag to a hex colour string for the demand row; tags without a case, such as
    /// Trend_RedHot, get the default.
    /// </summary>
    private string DemandColor(PotionTag demandTag)
    {
        switch (demandTag)
        {
            case PotionTag.Trend_Hot:
            {
                return "#7a2b24";

            }
            case PotionTag.Demand_High:
            {
                return "#6f7849";

            }
            case PotionTag.Demand_InDemand:
            {
                return "#948056";

            }
            case PotionTag.Demand_Low:
            {
                return "#8f5535";

            }
            default:
            {
                return "#282829";

            }
        }
    }

    /// <summary>
    /// TextMeshPro rich text for a small bullet sprite; pass false for the first item so the text
    /// doesn't start with an empty line.
    /// </summary>
    private string Bullet(bool lineBreak = true)
    {
        return (lineBreak ? "\n" : "") + "<voffset=0.2em><size=35%><sprite name=GreyBullet></size></voffset> ";
    }
    
    /// <summary>
    /// Returns the share of value[index] in the list's sum; for example, [0.5, 0.3, 0.2] at index 1
    /// gives 0.3.
    /// </summary>
    private float FindPercentage(List<float> value, int index)
    {
        float temp = 0f;

        for (int i = 0; i < value.Count; i++)
        {
            temp += value[i];
        }

        return value[index] / temp;
    }

    /// <summary>
    /// Builds a tooltip title from the localized price tier followed by the localized word for
    /// customers; an index outside 0 to 2 leaves only the second part with a leading space.
    /// </summary>
    private string PieTooltipTitle(int index)
    {
        string temp = "";
        if (index == 0)
        {
            temp = Localize.GetText("PotionAttribute/Price_Bulk");
        }
        else if (index == 1)
        {
            temp = Localize.GetText("PotionAttribute/Price_Regular");
        }
        else if (index == 2)
        {
            temp = Localize.GetText("PotionAttribute/Price_Premium");
        }

        return temp + " " + Localize.GetText("Ledger/Factions/Customers/Customers");
    }
    
    public void MoveDirection(int direction)
    {
    }

    /// <summary>
    /// Rebuilds _factionsData from every actor in the default dialogue database, then fills in
    /// reputation, VIP order and endorser counts for each faction.
    /// </summary>
    public void GetFactions()
    {
        // Clear the current list
        _factionsData.Clear();

        var db = DialogueManager.DatabaseManager.DefaultDatabase;
        for (int i = 0; i < db.actors.Count; i++)
        {
            // Faction, Tier and Seen are read from each actor's Lua fields; actors with an empty
            // faction or tier 0 are skipped as non-VIPs.
            string faction = DialogueLua.GetActorField(db.actors[i].Name, "Faction").AsString;
            int tier = DialogueLua.GetActorField(db.actors[i].Name, "Tier").asInt;
            bool seen = DialogueLua.GetActorField(db.actors[i].Name, "Seen").asBool; 

            //Check if the char is not a faction
            if (faction == "" || tier == 0)
            {
                continue;
            }
            
            var endorsements = GetEndorsements(db.actors[i]);
            
            // The first actor of a faction creates its list entry; later actors are added unless
            // VIPListContains reports a match for the actor's localized name.
            if (FactionListContains(faction))
            {
                for (int j = 0; j < _factionsData.Count; j++)
                {
                    if (_factionsData[j].title == faction)
                    {
                        var name = Localize.GetText("Actor/" + db.actors[i].Name + "/Name");
                        if (!VIPListContains(_factionsData[j].vip, name))
                        {
                            var title = Localize.GetText("Actor/" + db.actors[i].Name + "/Title");
                            _factionsData[j].vip.Add(new LedgerFactionsData(db.actors[i].GetPortraitSprite(), name, title, tier, endorsements, seen));
                        }
                    }
                }
            }
            else
            {
                // The faction's display key is derived from its raw name: a Faction value X gives
                // "CustomerGroup_X/Name".
                _factionsData.Add(new LedgerFactionsList(faction, "CustomerGroup_" + faction + "/Name"));
                var name = Localize.GetText("Actor/" + db.actors[i].Name + "/Name");
                var title = Localize.GetText("Actor/" + db.actors[i].Name + "/Title");
                _factionsData[_factionsData.Count-1].vip.Add(new LedgerFactionsData(db.actors[i].GetPortraitSprite(), name, title, tier, endorsements, seen));
            }
        }

        //Post processing
        for (int i = 0; i < _factionsData.Count; i++)
        {
            // Reputation comes from the Lua variable named after the faction plus "_Reputation".
            _factionsData[i].reputation = GetReputation(_factionsData[i].title);

            int endorsers = 0;
            
            // VIPs are put in ascending tier order, which also sets the row order on page 0.
            _factionsData[i].vip.Sort(SortVIP);
            for (int j = 0; j < _factionsData[i].vip.Count; j++)
            {
                // A VIP counts as an endorser once its endorsements reach the configured favour
                // threshold; with a threshold of 3, VIPs at 1, 3 and 5 give 2 endorsers.
                if (_factionsData[i].vip[j].endorsements >= GameManager.Config.vips.numFavorsNeeded)
                {
                    endorsers++;
                }
            }

            _factionsData[i].endorsers = endorsers;
        }
    }

    private int GetReputation(string faction)
    {
        var variable = DialogueLua.GetVariable(faction + "_Reputation");
        return variable.asInt;
    }

    /// <summary>
    /// Scans every registered VIP endorsement entry and returns the actor's points only if one of
    /// them resolves to this same actor; otherwise returns 0.
    /// </summary>
    private int GetEndorsements(Actor actor)
    {
        foreach (var kvp in VIPEndorsements.GetAll())
        {
            var vipActor = VIPEndorsements.GetActor(kvp.Key);
            if (vipActor != null && vipActor == actor)
                return VIPEndorsements.GetPoints(actor.Name);
        }
        return 0;
    }

    private bool FactionListContains(string faction)
    {
        for (int i = 0; i < _factionsData.Count; i++)
        {
            if (_factionsData[i].title == faction)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Linear search comparing each entry's title against the given string.
    /// </summary>
    private bool VIPListContains(List<LedgerFactionsData> vip, string title)
    {
        for (int i = 0; i < vip.Count; i++)
        {
            if (vip[i].title == title)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ascending by tier, so lower tiers come first.
    /// </summary>
    private int SortVIP(LedgerFactionsData a, LedgerFactionsData b)
    {
        return a.tier.CompareTo(b.tier);
    }

    /// <summary>
    /// Rebuilds _factionsCustomer from the ClientGroup buffer on the game-state entity, merging
    /// groups that share a localized name.
    /// </summary>
    public void GetCustomers()
    {
        _factionsCustomer.Clear();
        
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        GameState gameState = GameManager.Instance.GetGameState();
        
        DynamicBuffer<ClientGroup> clientGroups = entityManager.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity());
        DynamicBuffer<ClientGroupModifier> clientGroupModifiers = entityManager.GetBuffer<ClientGroupModifier>(GameManager.Instance.GetGameStateEntity());
        foreach (ClientGroup clientGroup in clientGroups)
        {
            var customerProfile = Database.GetItem<Database.CustomerGroup>(clientGroup.CustomerGroupId);

            int index = CustomersContain(customerProfile.LocalizedName);
            if (index == -1) //Create a new customer profile
            {
                LedgerFactionsCustomer newCustomer = new LedgerFactionsCustomer();
                newCustomer.title = customerProfile.LocalizedName;
                // Count before modifiers, shown as the first tooltip line: NumCustomers 10, scene
                // multiplier 2 and baseline 5 give 25.
                float baseCustomer = Mathf.Round(clientGroup.SpawnData.NumCustomers * GameManager.HouseSceneManager.Scene.customerSpawnMultiplier + clientGroup.SpawnData.NumCustomersBaseline);
                newCustomer.popup = new List<string>();
                newCustomer.popup.Add($"{Localize.GetText("Ledger/Factions/Customers/BaseCustomers")}: {baseCustomer}");

                float multiplier = 1f;
                foreach (var modifier in clientGroupModifiers)
                {
                    // A modifier applies when its BaselineMultiplier is non-zero and it either has
                    // no group id or targets this group; each applying modifier adds a tooltip
                    // line.
                    if (modifier.BaselineMultiplier == 0f || (modifier.GroupId != Guid.Empty && modifier.GroupId != clientGroup.CustomerGroupId))
                    {

                    }
                    else
                    {
                        newCustomer.popup.Add(modifier.GetShortEventDescription());
                        // Multipliers combine additively: 1.5 and 1.2 give 1 + 0.5 + 0.2 = 1.7,
                        // not 1.8.
                        multiplier += (modifier.BaselineMultiplier - 1f);
                    }
                }

                // Only the scaled part is multiplied, not the baseline: NumCustomers 10, scene
                // multiplier 2, modifier total 1.5 and baseline 5 give 35.
                var potentialCustomers = Mathf.Round(clientGroup.SpawnData.NumCustomers * GameManager.HouseSceneManager.Scene.customerSpawnMultiplier * multiplier + clientGroup.SpawnData.NumCustomersBaseline);

                newCustomer.potentialCustomers = Mathf.Round(potentialCustomers);
                newCustomer.bulkCustomers = clientGroup.SpawnData.BulkCustomerChance;
                newCustomer.regularCustomers = clientGroup.SpawnData.RegularCustomerChance;
                // Premium is the share that bulk and regular leave, so the three shares sum to 1;
                // bulk 0.3 and regular 0.5 leave 0.2.
                newCustomer.premiumCustomers = 1 - newCustomer.bulkCustomers - newCustomer.regularCustomers;

                newCustomer.potionDemands = new List<ProductDemand>();
                
                Entity productModifiers = GameManager.Singletons.GetEntity<ProductModifiers>();
                DynamicBuffer<ProductDemand> potionDemands = entityManager.GetBuffer<ProductDemand>(productModifiers);
                DynamicBuffer<CustomerKeyPotionUnlock> customerKeyPotionUnlocks = entityManager.GetBuffer<CustomerKeyPotionUnlock>(GameManager.Instance.GetGameStateEntity());
                float time = GameManager.Singletons.Get<GameTime>().Time;

                foreach (ProductDemand demand in potionDemands)
                {
                    // Trend demands are listed for every group; other demands need the recipe's
                    // category to equal the group's first potion category and an unlock entry for
                    // that recipe whose time is earlier than the current game time.
                    if (demand.DemandTag == PotionTag.Trend_Hot || demand.DemandTag == PotionTag.Trend_RedHot)
                    {
                        newCustomer.potionDemands.Add(demand);

                    }
                    else
                    {
                        var potionRecipe = Database.GetItem<Database.PotionRecipe>(demand.BaseRecipeId);

                        if (customerProfile.PotionCategories.Length != 0 && potionRecipe.Category == customerProfile.PotionCategories[0])
                        {
                            foreach (CustomerKeyPotionUnlock customerKey in customerKeyPotionUnlocks)
                            {
                                if (customerKey.BaseRecipeId == demand.BaseRecipeId)
                                {
                                    if (customerKey.UnlockTime < time)
                                    {
                                        newCustomer.potionDemands.Add(demand);
                                    }
                                }
                            }
                        }
                    }
                }

                if (newCustomer.potionDemands?.Count > 0)
                {
                    // Highest demand rank first.
                    newCustomer.potionDemands.Sort((a, b) =>
                    {
                        return b.DemandTag.GetDemandRank().CompareTo(a.DemandTag.GetDemandRank());
                    });
                }

                
                
                _factionsCustomer.Add(newCustomer);
            }
            else
            {
                // A later group with the same localized name adds its daily customer count to the
                // total and replaces the three shares with its own; its modifiers and demands are
                // not added.
                _factionsCustomer[index].potentialCustomers += clientGroup.NumDailyCustomers;
                _factionsCustomer[index].bulkCustomers = clientGroup.SpawnData.BulkCustomerChance;
                _factionsCustomer[index].regularCustomers = clientGroup.SpawnData.RegularCustomerChance;
                _factionsCustomer[index].premiumCustomers = 1 - _factionsCustomer[index].bulkCustomers - _factionsCustomer[index].regularCustomers;
            }
        }
    }

    /// <summary>
    /// Returns the index of the entry with this title, or -1 if there is none.
    /// </summary>
    private int CustomersContain(string title)
    {
        for (int i = 0; i < _factionsCustomer.Count; i++)
        {
            if (_factionsCustomer[i].title == title)
            {
                return i;
            }
        }

        return -1;
    }
    
    /// <summary>
    /// Plays the page-turn sound, moves by direction and wraps around: with 3 factions, 2 + 1 goes
    /// to 0 and 0 - 1 goes to 2.
    /// </summary>
    public void ChangeFactionIndex(int direction)
    {
        AudioManager.PlayAudio("ui_page_turn");
        _factionsIndex += direction;

        if (_factionsIndex < 0)
        {
            _factionsIndex = _factionsData.Count - 1;
        }
        else if (_factionsIndex >= _factionsData.Count)
        {
            _factionsIndex = 0;
        }

        UpdateElements();
    }

    public void ShowPopup(LedgerProductsData data)
    {
        ;
    }

    public void HidePopup()
    {
        ;
    }
}
