public class LedgerElementInfo
{
    public int index;       //highlighted element
    public int oldIndex;    //needed for axis selection
    public int count;       //number of chosen elements
    
    /// <summary>
    /// Everything starts at zero: the first element is highlighted and nothing is chosen.
    /// </summary>
    public LedgerElementInfo()
    {
        index = 0;
        oldIndex = 0;
        count = 0;
    }
}
