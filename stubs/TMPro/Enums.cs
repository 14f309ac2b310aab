// Stand-in for TextMeshPro's TMPro option enums (TextAlignmentOptions, FontStyles): the values the game names.
using System;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        TopRight,
        Left,
        Center,
        Right,
        MidlineLeft,
        BottomRight
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        SmallCaps = 2
    }
}
