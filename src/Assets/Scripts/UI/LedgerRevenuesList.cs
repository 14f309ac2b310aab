/*
 * Data holders for revenue ledger rows, plus the row component that displays them. A
 * LedgerRevenuesInfo pairs a key and a transaction type with a LedgerRevenuesData amount. The row
 * formats that amount with a sign, digit grouping and colour, and passes pointer enter and exit to
 * the owning panel to show or hide a hover, except on Total rows.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public class LedgerRevenuesData
{
    public int value;
    public bool expense;
    public Types type;
    
    public LedgerRevenuesData()
    {
        value = 0;
        expense = false;
        type = Types.None;
    }
    
    /// <summary>
    /// type is not assigned here, so it keeps the enum default, which is Types.None.
    /// </summary>
    public LedgerRevenuesData(int value_, bool expense_)
    {
        value = value_;
        expense = expense_;
    }
    
    public enum Types
    {
        None,
        Expense,
        Profit,
        Total
    }
}

public class LedgerRevenuesInfo
{
    public string key;
    public string name;
    public Ledger.TransactionType type;
    public LedgerRevenuesData data;

    public LedgerRevenuesInfo(string key_, Ledger.TransactionType type_)
    {
        key = key_;
        type = type_;
        data = new LedgerRevenuesData();
    }

    public LedgerRevenuesInfo(string key_, Ledger.TransactionType type_, LedgerRevenuesData data_)
    {
        key = key_;
        type = type_;
        data = data_;
    }

    /// <summary>
    /// Replaces data with a new zero-valued instance instead of resetting fields, so a data object
    /// passed to the constructor is left unchanged.
    /// </summary>
    public void ClearData()
    {
        data = new LedgerRevenuesData();
    }
}

public class LedgerRevenuesListElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    LedgerRevenuesPanel owner;
    LedgerRevenuesInfo info;

    public TextMeshProUGUI type;
    public TextMeshProUGUI value;
    public Image background;
    public GameObject arrow;

    public Color valueZero = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    public Color valuePositive = new Color(1.0f, 1.0f, 1.0f, 1.0f);
    public Color valueNegative = new Color(1.0f, 1.0f, 1.0f, 1.0f);

    public Sprite backgroundOdd;
    public Sprite backgroundEven;
    
    public void Initialize(LedgerRevenuesPanel owner_, LedgerRevenuesInfo info_, bool odd_, bool total = false)
    {
        info = info_;
        owner = owner_;

        // Total rows place the name and the amount together in the value text, both bold; other
        // rows use separate texts in normal style.
        if (total)
        {
            type.SetText("");
            value.SetText("<color=#282829>" + info.name + ":</color>\t" + NumberConversion(info.data.value));
            value.color = NumberColor(info.data.value);
            type.fontStyle = FontStyles.Bold;
            value.fontStyle = FontStyles.Bold;
        }
        else
        {
            type.SetText(info.name);
            value.SetText(NumberConversion(info.data.value));
            value.color = NumberColor(info.data.value);
            type.fontStyle = FontStyles.Normal;
            value.fontStyle = FontStyles.Normal;
        }

        // odd_ true selects the odd sprite, so callers alternate it to stripe the list.
        background.sprite = odd_ ? backgroundOdd : backgroundEven;
    }

    /// <summary>
    /// Positive values get a plus sign, negative values keep the minus sign from formatting, and
    /// zero becomes a dash. For example, 1234 gives "+1,234" and -50 gives "-50", each followed by
    /// a grey ¢, with group separators depending on the current culture.
    /// </summary>
    string NumberConversion(int number)
    {
        if (number > 0)
        {
            return "+" + number.ToString("n0") + "<color=#646464>¢</color>";
        }

        if (number < 0)
        {
            return number.ToString("n0") + "<color=#646464>¢</color>";
        }

        return "-";
    }

    Color NumberColor(int number)
    {
        if (number > 0)
        {
            return valuePositive;
        }
        
        if (number < 0)
        {
            return valueNegative;
        }

        return valueZero;
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Total rows show no hover and no arrow on either pointer event.
        if (info.data.type != LedgerRevenuesData.Types.Total)
        {
            owner.ShowHover(this, info);
            arrow.SetActive(true);
        }
    }
    
    public void OnPointerExit(PointerEventData eventData)
    {
        if (info.data.type != LedgerRevenuesData.Types.Total)
        {
            owner.HideHover(this, info);
            arrow.SetActive(false);
        }
    }
}
