/*
 * Save storage contract with Initialize and Shutdown, plus listing file names, checking existence
 * and timestamps, reading and writing raw bytes, reading headers, deleting files and querying for
 * a free slot.
 */
using System;

public interface ISaveBackend
{
	void Initialize();
	void Shutdown();

	string[] GetAllSaveFileNames();
	bool FileExists(string filename);
	DateTime GetFileTimestamp(string filename);
	byte[] ReadDataFromFile(string filename);
	SaveHeader ReadSaveHeaderFromFile(string filename);
	bool WriteDataToFile(string filename, byte[] data);
	void DeleteSaveFile(string filename);
	bool IsNewSaveSlotAvailable();
}
