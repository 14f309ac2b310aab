/// <summary>
/// Declares a setting-change callback that takes the new value as object, and lists the kinds of
/// setting control.
/// </summary>
public delegate void GameSettingChangedHandler(object value);

public enum GameSettingType
{
    Toggle = 0,
    Slider = 1,
    Button = 2,
    Resolution = 3,
    Language = 4,
    Keybind = 5,
    DLCToggle = 6,
    GraphicsTheme = 7,
}
