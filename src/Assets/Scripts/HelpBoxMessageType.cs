/// <summary>
/// Enumerates help box message severities, with None (0) as no severity.
/// </summary>
public enum HelpBoxMessageType
{
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}
