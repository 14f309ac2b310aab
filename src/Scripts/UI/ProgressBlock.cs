/*
 * A single progress block whose background and fill sprites are chosen from an active or passive
 * set according to BlockType. SetProgress sets how much of the fill shows.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressBlock : MonoBehaviour
{
    public enum BlockType
    {
        Normal,
        Skipped,
        Debuff,
    }

    public Image background;
    public Image foreground;

    public Sprite activeBlockBg;
    public Sprite activeBlockFiller;

    public Sprite passiveBlockBg;
    public Sprite passiveBlockFiller;

    public Sprite activeBlockSkipped;
    public Sprite passiveBlockSkipped;

    public Sprite activeBlockDebuff;
    public Sprite passiveBlockDebuff;

    public void SetBlock(bool isActive, BlockType type)
    {
        if (type == BlockType.Skipped)
        {
            background.sprite = isActive ? activeBlockSkipped : passiveBlockSkipped;
            // Skipped blocks show the same sprite on both layers, so the fill amount makes no
            // visible difference.
            foreground.sprite = background.sprite;
        }
        else if (type == BlockType.Debuff)
        {
            // Debuff swaps only the background; the fill keeps the normal filler sprite.
            background.sprite = isActive ? activeBlockDebuff : passiveBlockDebuff;
            foreground.sprite = isActive ? activeBlockFiller : passiveBlockFiller;
        }
        else
        {
            background.sprite = isActive ? activeBlockBg : passiveBlockBg;
            foreground.sprite = isActive ? activeBlockFiller : passiveBlockFiller;
        }
    }

    public void SetProgress(float progress)
    {
        foreground.fillAmount = progress;
    }
}
