/// <summary>
/// Serializable lists of uniform and decor skin part names for a worker.
/// </summary>
[System.Serializable]
public class WorkerSkinParts
{
    public string[] Uniform;
    public string[] Decor;
}
