using UnityEngine;

// The UI's named palette; the dark, red and purple tones match the rich-text colours used in tooltips.
public static class StockColors
{
    public static readonly Color CharcoalBlack = new Color(0x28 / 255f, 0x28 / 255f, 0x29 / 255f, 1f);
    public static readonly Color CrimsonRed = new Color(0x7a / 255f, 0x2b / 255f, 0x24 / 255f, 1f);
    public static readonly Color DeepPurple = new Color(0x4e / 255f, 0x2f / 255f, 0x57 / 255f, 1f);
    public static readonly Color HoverPurple = new Color(0x89 / 255f, 0x70 / 255f, 0x8e / 255f, 1f);
    public static readonly Color BoneWhite = new Color(0xf2 / 255f, 0xea / 255f, 0xd8 / 255f, 1f);
    public static readonly Color SmokeGrey = new Color(0.5725490f, 0.5254902f, 0.5254902f, 1f);
    public static readonly Color ListBackgroundEven = new Color(1f, 1f, 1f, 0f);
    public static readonly Color ListBackgroundOdd = new Color(0f, 0f, 0f, 0.05f);
}
