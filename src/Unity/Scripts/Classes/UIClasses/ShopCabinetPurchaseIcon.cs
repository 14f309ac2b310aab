/*
 * Shows or hides a sold marker, turns on hot and superior badges from the purchase flags, and
 * gives the icon a short punch when shown.
 */
using static Inventory;
using DG.Tweening;
using UnityEngine;

public class ShopCabinetPurchaseIcon : MonoBehaviour
{
    public GameObject soldIcon;
    public GameObject hotIcon;
    public GameObject superiorIcon;

    public void SetStatus(bool isOn, ShopInventory.PurchaseFlags flags)
    {
        gameObject.SetActive(isOn);
        soldIcon.SetActive(isOn);
        hotIcon.SetActive(flags.HasFlag(ShopInventory.PurchaseFlags.Hot));
        superiorIcon.SetActive(flags.HasFlag(ShopInventory.PurchaseFlags.Superior));

        if (isOn)
        {
            // A relative punch of 0.25 units upward over half a second.
            transform.DOPunchPosition(new Vector3(0.0f, 0.25f, 0.0f), 0.5f, 10, 0.3f, false)
                     .SetRelative();
        }
    }
}
