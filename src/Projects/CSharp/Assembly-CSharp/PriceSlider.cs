/*
 * Colours nine child images as a band around the potion grade: green from grade-2 to grade, yellow
 * at grade-3 and grade+1, and red elsewhere. For example, grade 4 gives index 1 yellow, indices 2
 * to 4 green, index 5 yellow and the rest red.
 */
using UnityEngine;
using UnityEngine.UI;

public class PriceSlider : MonoBehaviour
{
    public Transform fillerLayout;
    public Sprite greenColor;
    public Sprite yellowColor;
    public Sprite redColor;

    public void SetPotionGrade(int grade)
    {
        // fillerLayout must have at least nine children.
        for (int i = 0; i < 9; ++i)
        {
            var c = fillerLayout.GetChild(i).GetComponent<Image>();

            if (i == grade - 3)
            {
                c.sprite = yellowColor;
            }
            else if (i == grade + 1)
            {
                c.sprite = yellowColor;
            }
            else if (i <= grade && i >= grade - 2)
            {
                c.sprite = greenColor;
            }
            else
            {
                c.sprite = redColor;
            }
        }
    }
}
