/// <summary>
/// Contract for objects that write their state into SaveData and read it back from it.
/// </summary>
public interface ISaveDataOwner
{
	void WriteSaveData(SaveData data);
	void ReadSaveData(SaveData data);
}
