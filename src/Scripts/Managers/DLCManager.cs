/*
 * These types decide which DLC packages are installed and which are enabled, load the Addressables
 * content catalogs of installed packages, and reload bottle styles when DLC settings change.
 * GetManager picks the GOGDLCManager subclass, which asks the GOG Galaxy API per DLC id;
 * FileCheckDLCManager instead checks whether each catalog file exists. Enabled means installed and
 * switched on under the "DLC/DLC{n}" setting. LoadCatalogs allocates _dlcSettings, which
 * OnSettingsChanged indexes, so the coroutine must have started before the settings events that
 * Initialize subscribes to fire.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Galaxy.Api;
using UnityEngine;

public abstract class DLCManager
{
    /// <summary>
    /// Indexed by DLC number. GetCatalogPath(0) gives streamingAssetsPath +
    /// "/aa/DLC0_SupporterPack.json"; a number past the end throws.
    /// </summary>
    protected readonly string[] _catalogNames = { "DLC0_SupporterPack.json" };
    /// <summary>
    /// Null until LoadCatalogs runs; it holds the last seen value of each DLC setting.
    /// </summary>
    protected bool[] _dlcSettings = null;

    public abstract bool IsDLCInstalled(int dlc);
    public abstract List<int> GetInstalledDLCs();

    public string GetCatalogPath(int dlc)
    {
        return Application.streamingAssetsPath + "/aa/" + _catalogNames[dlc];
    }

    public static DLCManager GetManager()
    {
        return new GOGDLCManager();
    }

    /// <summary>
    /// Coroutine: it starts one catalog load per installed DLC, then yields once per frame until
    /// every handle reports IsDone. With two loads where the first finishes this frame, one handle
    /// remains and the loop yields again.
    /// </summary>
    public virtual IEnumerator LoadCatalogs()
    {
        _dlcSettings = new bool[GameManager.Config.numberOfDLCPackages];
        
        var ops = new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator>>();
        
        for (int i = 0; i < _dlcSettings.Length; i++)
        {
            // Every entry starts true, so the first settings event that finds a DLC switched off
            // counts as a change and reloads styles.
            _dlcSettings[i] = true;
            if (IsDLCInstalled(i))
            {
                ops.Add(UnityEngine.AddressableAssets.Addressables.LoadContentCatalogAsync(GetCatalogPath(i)));
            }
        }

        while (ops.Count > 0)
        {
            // Walks backwards so RemoveAt does not shift handles that are still unchecked.
            for (int i = ops.Count - 1; i >= 0; i--)
            {
                if (ops[i].IsDone)
                {
                    ops.RemoveAt(i);
                }
            }

            yield return null;
        }
    }

    public virtual void Initialize()
    {
        var dlcs = GetInstalledDLCs();
        if (dlcs.Count == 0)
        {
            Debug.Log("No DLC installed");
        }
        else
        {
            Debug.Log("Found DLC: " + string.Join(", ", dlcs));
        }

        GameManager.Settings.OnSettingsLoaded += OnSettingsChanged;
        GameManager.Settings.OnSettingsSaved += OnSettingsChanged;
    }


    /// <summary>
    /// Reloads bottle styles only when at least one DLC setting differs from the stored value, and
    /// updates the stored values as it goes.
    /// </summary>
    protected virtual void OnSettingsChanged()
    {
        bool changed = false;
        for (int i = 0; i < _dlcSettings.Length; i++)
        {
            var val = (bool)GameManager.Settings.GetValue($"DLC/DLC{i}");
            if (_dlcSettings[i] != val)
            {
                changed = true;
                _dlcSettings[i] = val;
            }
        }

        if (changed)
        {
            GameManager.UIManager.bottleIconManager.BottleLibrary.ReloadStyles();
        }
    }

    public virtual List<int> GetEnabledDLCs()
    {
        var enabledDLCs = new List<int>();
        foreach (var dlc in GetInstalledDLCs())
        {
            if (IsDLCEnabled(dlc))
            {
                enabledDLCs.Add(dlc);
            }
        }

        return enabledDLCs;
    }

    public virtual bool IsDLCEnabled(int dlc)
    {
        return IsDLCInstalled(dlc) && (bool)GameManager.Settings.GetValue($"DLC/DLC{dlc}");
    }

    /// <summary>
    /// Keys are built for installed DLCs, enabled or not: DLC 0 yields "DLC0".
    /// </summary>
    public virtual List<string> GetAssetKeys()
    {
        var assetKeys = new List<string>();
        foreach (var dlc in GetInstalledDLCs())
        {
            assetKeys.Add($"DLC{dlc}");
        }

        return assetKeys;
    }
}

/// <summary>
/// Counts a DLC as installed when its catalog file exists on disk. Initialize must run first,
/// because _installedDLCs is null until then.
/// </summary>
public class FileCheckDLCManager : DLCManager
{
    private List<int> _installedDLCs;

    public override void Initialize()
    {
        _installedDLCs = new List<int>();
        for (int i = 0; i < GameManager.Config.numberOfDLCPackages; i++)
        {
            if (File.Exists(GetCatalogPath(i)))
            {
                _installedDLCs.Add(i);
            }         
        }
        base.Initialize();
    }

    public override bool IsDLCInstalled(int dlc)
    {
        return _installedDLCs.Contains(dlc);
    }

    public override List<int> GetInstalledDLCs()
    {
        // Returns the internal list itself, so a caller that changes it changes the installed set.
        return _installedDLCs;
    }
}

public class GOGDLCManager : DLCManager
{
    /// <summary>
    /// Maps DLC number (array index) to the GOG DLC id.
    /// </summary>
    public static ulong[] DLCIds = { 0 };

    /// <summary>
    /// Declared without override, so it hides the base method instead of replacing it: a call
    /// through a DLCManager reference, such as the one GetManager returns, runs
    /// DLCManager.Initialize.
    /// </summary>
    public void Initialize()
    {
    }

    public override bool IsDLCInstalled(int dlc)
    {
        // The bounds check comes before indexing DLCIds, so out-of-range numbers return false
        // instead of throwing.
        return dlc >= 0 && dlc < DLCIds.Length && GalaxyInstance.Apps().IsDlcInstalled(DLCIds[dlc]);
    }

    public override List<int> GetInstalledDLCs()
    {
        var dlcs = new List<int>();
        for (int i = 0; i < DLCIds.Length; i++)
        {
            if (IsDLCInstalled(i))
            {
                Debug.Log("Found DLC " + i);
                dlcs.Add(i);
            }
            else
            {
                Debug.Log("DLC " + i + " not found");
            }
        }

        return dlcs;
    }
}
