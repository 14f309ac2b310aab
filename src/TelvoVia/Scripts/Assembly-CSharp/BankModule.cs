/*
 * Tracks every outstanding bank loan as a daily installment amount plus a count of days already
 * paid, and saves them as two parallel arrays through the save manager. Loans are added through
 * LoanTaken or TakeLoanToCoverInstallments. A daily charge advances all counters through
 * DailyInstallmentsPaid, and LoanPaid or AllLoansPaid settle the remaining days early. Whenever
 * debts are settled, the LoanPaymentsMissed dialogue variable and the banker warning quest are
 * reset.
 */
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using UnityEngine;

public class DailyInstallment
{
	/// <summary>
	/// Credits charged per day for this loan.
	/// </summary>
	public int amount;

	/// <summary>
	/// Days paid so far; the loan is dropped once this reaches the configured installment count.
	/// </summary>
	public int paid;

	public DailyInstallment(int amount_, int paid_)
	{
		amount = amount_;
		paid = paid_;
	}
}

public class BankModule : MonoBehaviour, ISaveDataOwner
{
	private bool _isInitialized;

	private List<DailyInstallment> installments = new List<DailyInstallment>();

	/// <summary>
	/// The flag keeps the module from registering with the save manager more than once.
	/// </summary>
	public void Initialize()
	{
		if (!_isInitialized)
		{
			GameManager.SaveManager.AddSaveDataOwner(this);
			_isInitialized = true;
			Debug.Log("Bank Module initialized");
		}
	}

	public void WriteSaveData(SaveData data)
	{
		// Amounts and paid counts are stored as separate arrays in the same order, which
		// SetInstallments relies on.
		data.LoansAmount = GetAmount();
		data.LoansPaid = GetPaid();
	}

	public void ReadSaveData(SaveData data)
	{
		SetInstallments(data.LoansAmount, data.LoansPaid);
	}

	public void ClearLoans()
	{
		installments.Clear();
		DialogueLua.SetVariable("LoanPaymentsMissed", 0);
		PixelCrushers.DialogueSystem.QuestLog.SetQuestState("Banker/LoanWarning", "unassigned");
	}

	/// <summary>
	/// Each loan advances one day. Loans that reach the count are collected first and removed
	/// afterwards, so the list is not changed while it is being iterated. With a count of 10, a
	/// loan at 9 paid days moves to 10 and is removed.
	/// </summary>
	public void DailyInstallmentsPaid()
	{
		List<DailyInstallment> list = new List<DailyInstallment>();
		for (int i = 0; i < installments.Count; i++)
		{
			installments[i].paid++;
			if (installments[i].paid >= GameManager.Config.economy.bankLoans.dailyInstallmentsCount)
			{
				list.Add(installments[i]);
			}
		}
		for (int j = 0; j < list.Count; j++)
		{
			installments.Remove(list[j]);
		}
		if (installments.Count == 0)
		{
			DialogueLua.SetVariable("LoanPaymentsMissed", 0);
			PixelCrushers.DialogueSystem.QuestLog.SetQuestState("Banker/LoanWarning", "unassigned");
		}
	}

	/// <summary>
	/// Settles only the oldest loan. It returns false when there are no loans or not enough
	/// credits, and then nothing changes.
	/// </summary>
	public bool LoanPaid()
	{
		if (installments.Count < 1)
		{
			return false;
		}
		int num = PayAmount();
		if (GameManager.Instance.GetGameState().HasEnoughCredits(num))
		{
			Ledger.TransactionEvent transactionEvent = default(Ledger.TransactionEvent);
			transactionEvent.Type = Ledger.TransactionType.Loans;
			transactionEvent.Amount = 1;
			transactionEvent.Credits = -num;
			Ledger.CreateTransaction(transactionEvent);
			installments.RemoveAt(0);
			DialogueLua.SetVariable("LoanPaymentsMissed", 0);
			PixelCrushers.DialogueSystem.QuestLog.SetQuestState("Banker/LoanWarning", "unassigned");
			return true;
		}
		return false;
	}

	/// <summary>
	/// With no loans the amount is 0, so the call still records a zero-credit transaction and
	/// returns true.
	/// </summary>
	public bool AllLoansPaid()
	{
		int num = AllAmount();
		if (GameManager.Instance.GetGameState().HasEnoughCredits(num))
		{
			Ledger.TransactionEvent transactionEvent = default(Ledger.TransactionEvent);
			transactionEvent.Type = Ledger.TransactionType.Loans;
			transactionEvent.Amount = 1;
			transactionEvent.Credits = -num;
			Ledger.CreateTransaction(transactionEvent);
			installments.Clear();
			DialogueLua.SetVariable("LoanPaymentsMissed", 0);
			PixelCrushers.DialogueSystem.QuestLog.SetQuestState("Banker/LoanWarning", "unassigned");
			return true;
		}
		return false;
	}

	public int DailyAmount()
	{
		int num = 0;
		for (int i = 0; i < installments.Count; i++)
		{
			num += installments[i].amount;
		}
		return num;
	}

	public int PayAmount()
	{
		if (installments.Count > 0)
		{
			// With a count of 10, 4 days paid and 50 per day, the result is 300.
			return (GameManager.Config.economy.bankLoans.dailyInstallmentsCount - installments[0].paid) * installments[0].amount;
		}
		return 0;
	}

	public int AllAmount()
	{
		int num = 0;
		for (int i = 0; i < installments.Count; i++)
		{
			num += (GameManager.Config.economy.bankLoans.dailyInstallmentsCount - installments[i].paid) * installments[i].amount;
		}
		return num;
	}

	public bool LoansTaken()
	{
		return installments.Count > 0;
	}

	public bool IsLoanAvailable()
	{
		return installments.Count < GameManager.Config.economy.bankLoans.loans.Count;
	}

	/// <summary>
	/// Returns the daily installment of the next loan, not its payout, or 0 when every configured
	/// loan is taken.
	/// </summary>
	public int AvailableLoan()
	{
		bool flag = false;
		bool flag2 = false;
		if (installments.Count < GameManager.Config.economy.bankLoans.loans.Count)
		{
			if (flag)
			{
				return GameManager.Config.economy.bankLoans.loans[installments.Count].boomDailyInstallment;
			}
			if (flag2)
			{
				return GameManager.Config.economy.bankLoans.loans[installments.Count].recessionDailyInstallment;
			}
			return GameManager.Config.economy.bankLoans.loans[installments.Count].dailyInstallment;
		}
		return 0;
	}

	public int TotalAvailableLoanCredits()
	{
		// With 3 configured loans, 1 held and a loan amount of 1000, the result is 2000.
		int num = GameManager.Config.economy.bankLoans.loans.Count - installments.Count;
		if (num <= 0)
		{
			return 0;
		}
		return num * LoanAmount();
	}

	public int LoanAmount()
	{
		int num = 0;
		bool flag = false;
		if (num != 0)
		{
			return GameManager.Config.economy.bankLoans.boomLoanAmount;
		}
		if (flag)
		{
			return GameManager.Config.economy.bankLoans.recessionLoanAmount;
		}
		return GameManager.Config.economy.bankLoans.loanAmount;
	}

	/// <summary>
	/// The new loan starts with 0 paid days. The ledger receives the configured loanAmount in
	/// credits.
	/// </summary>
	public void LoanTaken(int amount)
	{
		installments.Add(new DailyInstallment(amount, 0));
		Ledger.TransactionEvent transactionEvent = default(Ledger.TransactionEvent);
		transactionEvent.Type = Ledger.TransactionType.Loans;
		transactionEvent.Amount = 1;
		transactionEvent.Credits = GameManager.Config.economy.bankLoans.loanAmount;
		Ledger.CreateTransaction(transactionEvent);
	}

	/// <summary>
	/// Keeps borrowing while projected credits fall short of today's total and a loan is still
	/// available. Each new loan adds its daily installment to the amount due and LoanAmount to the
	/// projected credits. With 80 credits, 100 due, and a loan of 30 per day paying 1000, the due
	/// amount becomes 130 against 1080.
	/// </summary>
	public void TakeLoanToCoverInstallments()
	{
		int num = DailyAmount();
		int num2 = GameManager.Instance.GetGameState().Credits;
		while (num2 < num && IsLoanAvailable())
		{
			int amount = AvailableLoan();
			LoanTaken(amount);
			num += amount;
			num2 += LoanAmount();
		}
		// If loans run out before credits cover the total, nothing is charged. Otherwise the whole
		// amount goes out in one transaction, and every loan advances a day, including the one
		// just taken.
		if (num2 >= num)
		{
			Ledger.TransactionEvent transactionEvent = default(Ledger.TransactionEvent);
			transactionEvent.Type = Ledger.TransactionType.Loans;
			transactionEvent.Amount = 1;
			transactionEvent.Credits = -num;
			Ledger.CreateTransaction(transactionEvent);
			DailyInstallmentsPaid();
			GameEvent.Create(new NotificationEvent
			{
				TextKey = "Ledger/LoanPaidDaily",
				Value1 = num
			}, lateUpdate: true);
			DialogueLua.SetVariable("LoanPaymentsMissed", 0);
			PixelCrushers.DialogueSystem.QuestLog.SetQuestState("Banker/LoanWarning", "unassigned");
		}
	}

	private int[] GetAmount()
	{
		List<int> list = new List<int>();
		for (int i = 0; i < installments.Count; i++)
		{
			list.Add(installments[i].amount);
		}
		return list.ToArray();
	}

	private int[] GetPaid()
	{
		List<int> list = new List<int>();
		for (int i = 0; i < installments.Count; i++)
		{
			list.Add(installments[i].paid);
		}
		return list.ToArray();
	}

	/// <summary>
	/// The paid array must have at least as many elements as amounts. A null array on either side
	/// leaves no loans.
	/// </summary>
	public void SetInstallments(int[] amounts, int[] paid)
	{
		installments.Clear();
		if (amounts == null || paid == null)
		{
			return;
		}
		for (int i = 0; i < amounts.Length; i++)
		{
			installments.Add(new DailyInstallment(amounts[i], paid[i]));
		}
	}

	/// <summary>
	/// Formats held loans over configured loans, for example "(2/5)".
	/// </summary>
	public string CurrentLoans()
	{
		return "(" + installments.Count + "/" + GameManager.Config.economy.bankLoans.loans.Count + ")";
	}
}
