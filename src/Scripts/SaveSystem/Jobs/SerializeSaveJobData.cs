/*
 * Plain fields for a save job: world time, house details, difficulty, initial versions and
 * autosave flag.
 */
using Unity.Core;

public class SerializeSaveJobData
{
    public float WorldTime;
    public string HouseName;
    public GameDifficulty Difficulty;
    public string InitialGameVersion;
    public int InitialSaveDataVersion;
    public bool IsAutosave;
    public string HouseSigil;
    public string HouseColor;
}
