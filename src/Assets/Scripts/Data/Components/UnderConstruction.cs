using Unity.Collections;
using Unity.Entities;

/// <summary>
/// A default instance has Removal false, so it reads as construction, not removal.
/// </summary>
public struct UnderConstruction : IComponentData
{
	public bool Removal; //building in reversal..
    public int Workload; // required construction work time
    public int BuildLevel; //used to determine the size of the current tile, when partially built. must be checked against other values...
    //...to determine if it's construction or removal of content & needs to be reset the moment the content is built/removed
    //...since the value there can indicate the build level but won't distinguish the process
    public float ProcessingTime; //accumulated time since construction started
    public int PreviousBlockIndex; //previously build up tile index, used to compare & rebuild content if changed
    /// <summary>
    /// Paired with PreviousBlockIndex; a difference between the two signals that content needs
    /// rebuilding.
    /// </summary>
    public int CurrentBlockIndex;
}
