/*
 * Configuration asset for bank loans: how much a loan pays out, the hour and number of daily
 * repayments, when the banker warns about missed payments, and a per-loan list of daily
 * installments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "PT/Bank Loans")]
public class BankLoans : ScriptableObject
{
	[Tooltip("Loan amount of ¢ received.")]
	public int loanAmount;

	[Tooltip("Loan amount of ¢ received during boom.")]
	public int boomLoanAmount;

	[Tooltip("Loan amount of ¢ received during recession.")]
	public int recessionLoanAmount;

	[Tooltip("Hour of day when ¢ payment is automatically taken.")]
	public int hourForDailyInstallment;

	/// <summary>
	/// BankModule retires a loan once its paid-day count reaches this number.
	/// </summary>
	[Tooltip("How many daily installments of ¢ player needs to make.")]
	public int dailyInstallmentsCount;

	[Tooltip("How many missed daily payments lead to the banker's warning.")]
	public int loanWarningAfterMissedDays;

	[Tooltip("Hour of day when the banker's warning for missed payments appears.")]
	public int hourForLoanWarning;

	/// <summary>
	/// The list's length limits how many loans can be held, and the next loan uses the entry at the
	/// index equal to the number already held.
	/// </summary>
	[Tooltip("Data for individual loans.")]
	public List<BankLoanEntry> loans;

	[Serializable]
	public class BankLoanEntry
	{
		[Tooltip("How much ¢ player needs to pay per day.")]
		public int dailyInstallment;

		[Tooltip("How much ¢ player needs to pay per day during boom.")]
		public int boomDailyInstallment;

		[Tooltip("How much ¢ player needs to pay per day during recession.")]
		public int recessionDailyInstallment;
	}
}
