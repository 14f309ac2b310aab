/*
 * Stores save files directly in the application's persistent data folder, joining each file name
 * to that path. Initialize must run first, because every other call builds its paths from the
 * folder it records.
 */
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;

public class DesktopSaveBackend : ISaveBackend
{
    private string _dataPath;

    public void Initialize()
    {
        _dataPath = Application.persistentDataPath;
    }

    public void Shutdown()
    {
    }

    public string[] GetAllSaveFileNames()
    {
        var d = new DirectoryInfo(_dataPath);
        var files = d.GetFiles("*.sav");
        // Lists only top-level .sav files, as bare names, newest write time first; AutosaveManager
        // relies on this order when picking and pruning autosaves.
        return files.OrderByDescending(f => f.LastWriteTime).Select(f => f.Name).ToArray();
    }

    public bool FileExists(string filename)
    {
        return File.Exists(Path.Combine(_dataPath, filename));
    }

    public System.DateTime GetFileTimestamp(string filename)
    {
        return File.GetLastWriteTime(Path.Combine(_dataPath, filename));
    }

    public byte[] ReadDataFromFile(string filename)
    {
        var fullName = Path.Combine(_dataPath, filename);
        if (!File.Exists(fullName))
        {
            return null;
        }

        return File.ReadAllBytes(fullName);
    }

    public SaveHeader ReadSaveHeaderFromFile(string filename)
    {
        var fullName = Path.Combine(_dataPath, filename);
        if (!File.Exists(fullName))
        {
            return null;
        }

        // A missing file and any read error both yield null, and a read error is also logged.
        try
        {
            using (var file = new FileStream(fullName, FileMode.Open, FileAccess.Read))
            {
                return SaveHeader.Read(file, fullName);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Error reading header from {fullName}: {e.Message}");
            return null;
        }
    }

    public bool WriteDataToFile(string filename, byte[] data)
    {
        var fullName = Path.Combine(_dataPath, filename);
        try
        {
            File.WriteAllBytes(fullName, data);
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"Error saving to file {fullName}: {e.Message}");
        }

        return false;
    }

    public void DeleteSaveFile(string filename)
    {
        // File.Delete does nothing when the file does not exist.
        File.Delete(Path.Combine(_dataPath, filename));
    }

    public bool IsNewSaveSlotAvailable()
    {
        // Slot creation is never refused on this backend.
        return true;
    }
}
