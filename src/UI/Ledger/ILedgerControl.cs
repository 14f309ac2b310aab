/// <summary>
/// Ledger control contract with UpdateElements and UpdateRoutine methods.
/// </summary>
public interface ILedgerControl
{
	void UpdateElements();
	void UpdateRoutine();
}
