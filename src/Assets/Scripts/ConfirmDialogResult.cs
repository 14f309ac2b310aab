/// <summary>
/// Enumerates confirm dialog outcomes, with None (0) as the default before any choice.
/// </summary>
public enum ConfirmDialogResult
{
    None = 0,
    Cancel = 1,
    Option = 2,
    Ok = 3,
}
