/*
 * Once per in-game hour tick, at the configured hour, charges the bank module's summed daily
 * installments. If the banker warning quest is active, the charge is added to the quest's Amount
 * field. Otherwise it is paid when credits suffice and the loans advance a day, or else the
 * LoanPaymentsMissed counter rises and a high-priority notification is shown.
 */
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
public class BankSystem : SystemBase
{
	private readonly string _questName = "Banker/LoanWarning";

	private const int _deadlineDays = 3;

	protected override void OnCreate()
	{
		RequireSingletonForUpdate<GameInitialized>();
		// The system runs only on frames that carry an HourTickEvent singleton.
		RequireSingletonForUpdate<HourTickEvent>();
	}

	protected override void OnUpdate()
	{
		if (GetSingleton<HourTickEvent>().Time.Hour == GameManager.Config.economy.bankLoans.hourForDailyInstallment)
		{
			int num = GameManager.UIManager.bankModule.DailyAmount();
			// Without loans there is nothing to charge.
			if (num <= 0)
			{
				return;
			}
			if (PixelCrushers.DialogueSystem.QuestLog.GetQuestState(_questName) == QuestState.Active)
			{
				// While the warning is active, unpaid days build up in the quest field instead of
				// being charged; for example an Amount of 200 with 50 due becomes 250.
				int asInt = DialogueLua.GetQuestField(_questName, "Amount").AsInt;
				int num2 = asInt + GameManager.UIManager.bankModule.DailyAmount();
				DialogueLua.SetQuestField(_questName, "Amount", num2);
			}
			else if (GameManager.Instance.GetGameState().Credits >= num)
			{
				Ledger.TransactionEvent transactionEvent = default(Ledger.TransactionEvent);
				transactionEvent.Type = Ledger.TransactionType.Loans;
				transactionEvent.Amount = 1;
				transactionEvent.Credits = -num;
				Ledger.CreateTransaction(transactionEvent);
				GameEvent.Create(new NotificationEvent
				{
					TextKey = "Ledger/LoanPaidDaily",
					Value1 = num
				}, lateUpdate: true);
				GameManager.UIManager.bankModule.DailyInstallmentsPaid();
			}
			else
			{
				// The missed-payment counter is a Dialogue System variable that the bank module
				// resets when debts are settled.
				int asInt2 = DialogueLua.GetVariable("LoanPaymentsMissed").AsInt;
				asInt2++;
				DialogueLua.SetVariable("LoanPaymentsMissed", asInt2);
				GameEvent.Create(new NotificationEvent
				{
					TextKey = "Notification/FailedToPayLoan",
					Value1 = GameManager.UIManager.bankModule.DailyAmount(),
					Priority = NotificationPriority.High
				}, lateUpdate: true);
			}
		}
	}
}
