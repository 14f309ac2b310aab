/*
 * Shows the player's credit balance, easing the displayed number toward the real one and spawning
 * a pooled floating popup with the change whenever the balance moves. The panel registers itself
 * with UpdateUIPanelsSystem once the game manager is initialized and again after each load, and
 * UpdateContents then polls GameState against the cached _credits. Hovering opens a summary that
 * totals the last in-game day of ledger transactions into revenue, expenses and net. The same
 * totalling pass toggles the trend arrows. A separate warning icon is driven from outside through
 * SetWarningIconState.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using BrunoMikoski.AnimationSequencer;

public class CreditsPanel : EntityUIPanel
{
    public TextMeshProUGUI creditsText;
    public GameObject popupPrefab;
    public float popupAnimationDuration;
    public GameObject summaryPanel;
    public TextMeshProUGUI summaryText;
    public GameObject upArrow;
    public GameObject downArrow;
    public GameObject warningIcon;

    /// <summary>
    /// Set while the pointer hovers the panel; the three totals below are filled by
    /// UpdateCreditValues and read by UpdateSummaryText.
    /// </summary>
    bool summaryOpen = false;
    int _profitsValue = 0;
    int _expensesValue = 0;
    int _totalValue = 0;

    /// <summary>
    /// _credits is the last balance read from GameState, with int.MinValue meaning none read yet;
    /// _displayedCredits is the value the tween has reached so far.
    /// </summary>
    int _credits;
    int _displayedCredits;

    Tweener _iconTween;

    bool _outOfMoney;
    bool _deliveryNoMoney;

    /// <summary>
    /// Game-time seconds of the last low-funds tutorial trigger, used to let it fire at most once
    /// per in-game day.
    /// </summary>
    float _lowFundsOccurrenceTime;

    GameTime _gameTime;

	#region initialization

	/// <summary>
	/// Defers setup until the game manager is ready, either immediately or through its
	/// OnInitialized event.
	/// </summary>
	void Start()
    {
        if (GameManager.IsInitialized)
        {
            Initialize();
        }
        else
        {
            GameManager.Instance.OnInitialized += Initialize;
        }
    }

    private void Initialize()
    {
        // Unsubscribing here makes Initialize a one-shot even when it was reached through the
        // event.
        GameManager.Instance.OnInitialized -= Initialize;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateUIPanelsSystem>().AddPanel(this);
        // The sentinel lets the first UpdateContents refresh the display while skipping the
        // low-funds check.
        _credits = int.MinValue;
        // Starts one full day in the past so the first low-funds event can fire at once; for
        // example, with 24 hours of 60 seconds the value is -1440, and at time 0 the gap is 1440
        // >= 1440.
        _lowFundsOccurrenceTime = -1.0f * GameManager.Config.time.gameHoursPerDay * GameManager.Config.time.secondsPerGameHour;
    }

    /// <summary>
    /// Left empty: this panel keeps its layout position instead of tracking a world object.
    /// </summary>
    public override void UpdatePosition()
    {
    }

    /// <summary>
    /// Does all its work only when the GameState balance differs from the cached one.
    /// </summary>
    public override void UpdateContents(EntityManager manager)
    {
        GameState gameState = GameManager.Singletons.Get<GameState>();

        // Update credit values.
        if (gameState.Credits != _credits)
        {
            // Check if we dropped below a critical amount of credits.
            if (_credits != int.MinValue && !GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible && gameState.Credits < _credits)
            {
                // The low-funds tutorial runs only on a decrease, not on the first read, and not
                // while the main menu is showing.
                _gameTime = GameManager.Singletons.Get<GameTime>();
                // Fires CM_04 when the balance is under the tutorial threshold and at least one
                // game day has passed since the last trigger.
                if (gameState.Credits < GameManager.Config.tutorial.tutorialData.moneyThreshold &&
                    GameTime.WorldTimeToSeconds(_gameTime.GetWorldTime()) - _lowFundsOccurrenceTime >= GameManager.Config.time.gameHoursPerDay * GameManager.Config.time.secondsPerGameHour)
                {
                    GameManager.Tutorial.ActivateModule("CM_04", false);
                    _lowFundsOccurrenceTime = GameTime.WorldTimeToSeconds(_gameTime.GetWorldTime());
                }
            }
            // The cached value must be updated before the delta is taken so that the next poll
            // compares against the new balance.
            _credits = gameState.Credits;

            // Check difference between current value and goal (for delta display).
            int diffValue = _credits - _displayedCredits;

            // UpdateSummaryText recomputes the ledger totals itself; otherwise the totals are
            // still refreshed so the arrows stay current.
            if (summaryOpen)
            {
                UpdateSummaryText();
            }
            else
            {
                UpdateCreditValues();
            }
            // Eases from the currently shown value to the new balance over 0.5 s, writing each
            // step through UpdateCredits. The popup delta is taken against the shown value, so
            // going from 100 to 150 pops 50.
            DOTween.To(() => _displayedCredits, UpdateCredits, _credits, 0.5f);

            // The popup comes from the object pool and is parented without keeping its world
            // position, then placed on the credits text.
            RectTransform popup = ObjectPool.GetObject(popupPrefab).transform as RectTransform;
            popup.SetParent(transform, false);
            RectTransform rect = creditsText.transform as RectTransform;
            popup.anchoredPosition = rect.anchoredPosition;
            // From() makes it start 48 units lower and rise into place.
            popup.DOAnchorPosY(popup.anchoredPosition.y - 48.0f, popupAnimationDuration).From();
            TextMeshProUGUI text = popup.GetComponent<TextMeshProUGUI>();
            text.text = string.Format("{0:+#;-#;0}", Localize.FormatCredits(diffValue));
            // Gains and zero change get a dark green colour; losses get CrimsonRed.
            text.color = diffValue >= 0 ? new Color(16.0f / 255.0f, 72.0f / 255.0f, 21.0f / 255.0f, 1.0f) : StockColors.CrimsonRed;
            // The popup returns to the pool only after its fade ends.
            text.DOFade(0.0f, popupAnimationDuration).OnComplete(() => { ObjectPool.FreeObject(popup.gameObject); });
        }
    }

    /// <summary>
    /// Returns early when neither flag changed, so repeated calls with the same state don't restart
    /// the icon animation or rewrite the tooltip.
    /// </summary>
    public void SetWarningIconState(bool outOfMoney, bool deliveryNoMoney)
    {
        if (outOfMoney == _outOfMoney && deliveryNoMoney == _deliveryNoMoney)
        {
            return;
        }

        _outOfMoney = outOfMoney;
        _deliveryNoMoney = deliveryNoMoney;

        if (!outOfMoney && !deliveryNoMoney)
        {
            warningIcon.SetActive(false);
        }
        else
        {
            // Play animation and set tooltip.
            if (_iconTween != null && _iconTween.IsActive())
            {
                _iconTween.Kill();
            }

            // The icon's sequencer is reset before Play so that it restarts from its first frame.
            warningIcon.SetActive(true);
            AnimationSequencerController animController = warningIcon.GetComponent<AnimationSequencerController>();
            animController.ResetToInitialState();
            animController.Play();
            Tooltip tooltip = warningIcon.GetComponent<Tooltip>();
            // When both flags are set, the out-of-money text takes precedence.
            if (outOfMoney)
            {
                tooltip.SetText(Localize.GetText($"Notification/OutOfMoney"), null, TextAlignmentOptions.Center);
            }
            else if (deliveryNoMoney)
            {
                tooltip.SetText(Localize.GetText($"Notification/DeliveryNoMoney"), null, TextAlignmentOptions.Center);
            }
        }
    }

    /// <summary>
    /// Tween setter. It stores the step value so the next delta and tween start from what is
    /// actually shown.
    /// </summary>
    private void UpdateCredits(int amount)
    {
        _displayedCredits = amount;
        creditsText.text = string.Format("{0}¢", amount);
    }

    /// <summary>
    /// Re-registers the panel after a load. Setting -1 makes the next poll see a change unless the
    /// loaded balance is exactly -1.
    /// </summary>
    private void OnAfterLoad(EntityManager manager)
    {
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<UpdateUIPanelsSystem>().AddPanel(this);

        // Make sure text is updated...
        _credits = -1;
    }

    #endregion

    #region button callbacks

    public void OnLedgerButton()
    {
        GameManager.UIManager.ledgerPanel.ShowRevenue();
    }

    /// <summary>
    /// Opening is suppressed while the UI manager blocks popups, but closing always goes through so
    /// the summary can't stay stuck open.
    /// </summary>
    public void OnHover(bool toggle)
    {
        if (toggle)
        {
            // Check if we should block this.
            if (!GameManager.UIManager.BlockPopups)
            {
                summaryOpen = true;
                summaryPanel.GetComponent<PanelFader>().Show(true, null, 0.0f);
                UpdateSummaryText();
            }
        }
        else
        {
            summaryOpen = false;
            summaryPanel.GetComponent<PanelFader>().Show(false, null, 0.0f);
        }
    }
    #endregion

    /// <summary>
    /// Refreshes the totals first, then writes one localized line each for revenue, expenses and
    /// net.
    /// </summary>
    void UpdateSummaryText()
    {
        UpdateCreditValues();
        string profitsValue = string.Format("{0}{1} {2}\n",
            Localize.GetText("Ledger/Revenues"), Localize.GetColon(), Localize.FormatCredits(_profitsValue));
        string expensesValue = string.Format("{0}{1} {2}\n",
            Localize.GetText("UI/Expenses"), Localize.GetColon(), Localize.FormatCredits(_expensesValue));
        string totalValue = string.Format("{0}{1} {2}\n",
            Localize.GetText("UI/ProductCreation/TotalCosts"), Localize.GetColon(), Localize.FormatCredits(_totalValue));
        summaryText.SetText(string.Format("{0}{1}{2}", profitsValue, expensesValue, totalValue));
    }

    /// <summary>
    /// Sums the ledger's transaction summaries from the past in-game day and stores the sums in the
    /// three total fields.
    /// </summary>
    void UpdateCreditValues()
    {
        // Read transaction values from the last 24h. Calculate the values and write them to the variables.
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity ledgerEntity = GameManager.Singletons.GetEntity<Ledger>();
        DynamicBuffer<Ledger.Transaction> buffer = manager.GetBuffer<Ledger.Transaction>(ledgerEntity);
        NativeArray<Ledger.Transaction> transactions = buffer.AsNativeArray();
        // Temp-allocated with an initial capacity of 256 and disposed within this call.
        NativeHashMap<int, Ledger.TransactionSummary> summaries = new NativeHashMap<int, Ledger.TransactionSummary>(256, Allocator.Temp);

        float currentTime = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
        // Look back 24h to find transactions
        float thresholdTimestamp = currentTime - GameTime.WorldTimeToSeconds(new WorldTime { Day = 1 });

        // Create transaction summaries over the given time
        // Calculate the total cost and revenue.
        Ledger.CombineTransactions(ref summaries, ref transactions, thresholdTimestamp);

        _profitsValue = 0;
        _expensesValue = 0;
        _totalValue = 0;
        // Positive summaries add to profits and negative ones to expenses, which stay negative;
        // zero summaries count nowhere. For example, +300, -120 and 0 give 300, -120 and a net of
        // 180.
        foreach (KeyValue<int, Ledger.TransactionSummary> summary in summaries)
        {
            if (summary.Value.TotalCredits > 0)
            {
                _profitsValue += summary.Value.TotalCredits;
            }
            else if (summary.Value.TotalCredits < 0)
            {
                _expensesValue += summary.Value.TotalCredits;
            }
            _totalValue += summary.Value.TotalCredits;
        }

        summaries.Dispose();

        // When the net is exactly zero, both arrows are hidden.
        upArrow.SetActive(_totalValue > 0);
        downArrow.SetActive(_totalValue < 0);
    }
}
