/*
 * Holds scenario setting data and the panel that turns it into a new game's ScenarioConfig.
 * Initialize builds one toggle per scene and one slider element per setting, in the order of the
 * settings array. GetScenarioConfig relies on that order to pair each element with its setting,
 * mapping the slider index through that setting's per-option arrays. Hide releases every spawned
 * object and clears the settings so the next Initialize rebuilds them; until then, Initialize does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using Language.Lua;

[Serializable]
public class ScenarioSetting {
  /// <summary>
  /// Also serves as the localization key for the label and as the string GetScenarioConfig switches
  /// on, so it must match one of those case names.
  /// </summary>
  public string name;

  public int numOptions;
  /// <summary>
  /// The slider's starting index, from 0 to numOptions minus 1.
  /// </summary>
  public int initialValue;

  // helper values for filling in the element
  public string valueKeyPrefix;
  /// <summary>
  /// Used when valueKeyPrefix is empty. Entries are localization keys or literal text, indexed by
  /// slider position.
  /// </summary>
  public string[] valueKeyList;
}

[CreateAssetMenu(menuName = "PT/Scenario Settings")]
public class ScenarioSettings : ScriptableObject {
  public string[] sceneIds;
  public ScenarioSetting[] settings;
  /// <summary>
  /// This and the other per-option arrays are indexed by a setting's slider value, so each one
  /// needs at least as many entries as that setting has options.
  /// </summary>
  public int[] startingMoney;
  public int[] ingredientGrowthModifiers;

  [Header("Customers")]
  public HouseSceneSettings.CustomerSpawns[] defaultCustomerSpawns;
  public float[] customerSpawnMultipliers;
  [HelpBox("Only the segment chances have an effect in the customerSegments settings. " +
           "The NumBaseline and NumCustomers numbers are copied from the reference defaultCustomerSpawns asset above, and modified by customerSpawnMultipliers.",
           HelpBoxMessageType.None)]
  public HouseSceneSettings.CustomerSpawns[] customerSegments1;
  public HouseSceneSettings.CustomerSpawns[] customerSegments2;
  public HouseSceneSettings.CustomerSpawns[] customerSegments3;

  [Header("Economy")]
  public int[] potionPricePoints1;
  public int[] potionPricePoints2;
  public int[] potionPricePoints3;

  public GameConfiguration.WorkerPayRates[] workerPayRates;
  public TextAsset[] potionAppealValueData;

  [Header("Workers")]
  public int[] maxHireableWorkers;
  public int[] newWorkersMin;
  public int[] newWorkersMax;
  public int[] removeWorkersMin;
  public int[] removeWorkersMax;

  [Header("Rivals")]
  public ScenarioConfig.RivalConfig[] rivalPhases1;
  public ScenarioConfig.RivalConfig[] rivalPhases2;
  public ScenarioConfig.RivalConfig[] rivalPhases3;
}

public class ScenarioSettingsPanel : MonoBehaviour {
  public AssetReference sceneTogglePrefab;

  public AssetReference elementPrefab;

  public RectTransform sceneToggleLayout;

  public RectTransform layout;

  public bool IsVisible { get; private set; }

  private ScenarioSettings _settings;

  private List<ScenarioSettingElement> _elements = new List<ScenarioSettingElement>();

  private string _selectedScene;

  public void Initialize(ScenarioSettings settings) {
    // Already built; Hide must clear _settings before the panel can be rebuilt.
    if (_settings != null) {
      return;
    }
    _settings = settings;

    // scenes
    ToggleGroup group = sceneToggleLayout.GetComponent<ToggleGroup>();
    for (int i = 0; i < _settings.sceneIds.Length; i++) {
      string id = _settings.sceneIds[i];
      var t = Addressables.InstantiateAsync(sceneTogglePrefab).WaitForCompletion().
        GetComponent<Toggle>();
      t.transform.SetParent(sceneToggleLayout, false);
      t.group = group;
      // id is a new local on each iteration, so each listener captures its own scene id.
      t.onValueChanged.AddListener((isOn) => OnSceneToggle(isOn, id));
      t.GetComponentInChildren<TextMeshProUGUI>().text = Localize.GetText($"Scenario/Location/{i}");
    }
    // Turning the first toggle on fires OnSceneToggle, so a scene is selected before the player
    // picks one.
    sceneToggleLayout.GetChild(0).GetComponent<Toggle>().isOn = true;

    // settings
    foreach (ScenarioSetting s in _settings.settings) {
      ScenarioSettingElement element = Addressables.InstantiateAsync(elementPrefab).
        WaitForCompletion().GetComponent<ScenarioSettingElement>();
      element.transform.SetParent(layout, false);
      _elements.Add(element);

      if (s.name == "Scenario/StartingMoney") {
        // Starting money labels are generated onto the setting object here, and only three entries
        // are read. A negative amount uses the in-debt text with the amount made positive, so -500
        // shows the debt text with 500.
        s.valueKeyList = new string[3];
        for (int i = 0; i < 3; i++) {
          if (_settings.startingMoney[i] < 0) {
            s.valueKeyList[i] = Localize.GetText("Scenario/StartingMoney/InDebt", -_settings.startingMoney[i]);
          }
          else {
            s.valueKeyList[i] = _settings.startingMoney[i].ToString();
          }
        }
      }

      element.Initialize(s);
    }
  }

  public string GetSelectedScene() {
    return _selectedScene;
  }

  public ScenarioConfig GetScenarioConfig() {
    var ret = new ScenarioConfig();

    ret.customerProfiles = new Dictionary<System.Guid, CustomerSpawnData>();
    foreach (var profile in _settings.defaultCustomerSpawns) {
      // Fills in defaults for every customer group first; the CustomerProfile and CustomerAmount
      // cases then overwrite or scale them.
      ret.customerProfiles.Add(profile.customerGroup.Id.Guid, profile.spawnSettings.SpawnData);
    }

    for (int i = 0; i < _settings.settings.Length; i++) {
      int value = _elements[i].Value;

      switch (_settings.settings[i].name) {
        case "Scenario/StartingIngredients":
          ret.startingIngredientSet = value;
          break;

        case "Scenario/StartingMoney":
          ret.startingMoney = _settings.startingMoney[value];
          break;

        case "Scenario/StartingBonus":
          ret.startingBonus = value;
          break;

        case "Scenario/IngredientGrowth":
          ret.ingredientGrowthModifier = _settings.ingredientGrowthModifiers[value];
          break;

        case "Scenario/CustomerProfile": {
          HouseSceneSettings.CustomerSpawns[] group = null;
          if (value == 0) {
            group = _settings.customerSegments1;
          }
          else if (value == 1) {
            group = _settings.customerSegments2;
          }
          else if (value == 2) {
            group = _settings.customerSegments3;
          }
          // Indexer assignment replaces a default group's data, or adds a group that had none.
          foreach (var profile in group)
          {
            ret.customerProfiles[profile.customerGroup.Id.Guid] = profile.spawnSettings.SpawnData;
          }
          break;
        }

        case "Scenario/CustomerAmount": {
          float mod = _settings.customerSpawnMultipliers[value];
          // Keys are copied to a list because the loop writes back into the dictionary. For
          // example, a multiplier of 1.5 on 10 customers stores 15. Scaling applies to whatever
          // the dictionary holds at this point, so a CustomerProfile setting later in the array
          // would replace the scaled entries.
          foreach (var key in ret.customerProfiles.Keys.ToList())
          {
            CustomerSpawnData d = ret.customerProfiles[key];
            d.NumCustomers = Utils.RoundToInt(mod * d.NumCustomers);
            ret.customerProfiles[key] = d;
          }
          break;
        }

        case "Scenario/Economy": {
          int[] points = null;
          if (value == 0) {
            points = _settings.potionPricePoints1;
          }
          else if (value == 1) {
            points = _settings.potionPricePoints2;
          }
          else if (value == 2) {
            points = _settings.potionPricePoints3;
          }
          // Copied so that later changes to the config's array leave the asset's array untouched.
          ret.potionPricePoints = new int[points.Length];
          Array.Copy(points, ret.potionPricePoints, ret.potionPricePoints.Length);
          ret.workerPayRates = _settings.workerPayRates[value];
          ret.potionAppealValues = GameConfiguration.ReadPotionAppealData(_settings.potionAppealValueData[value]);
          break;
        }

        case "Ledger/Workers":
          ret.maxHireableWorkers = _settings.maxHireableWorkers[value];
          ret.newWorkersMin = _settings.newWorkersMin[value];
          ret.newWorkersMax = _settings.newWorkersMax[value];
          ret.removeWorkersMin = _settings.removeWorkersMin[value];
          ret.removeWorkersMax = _settings.removeWorkersMax[value];
          break;

        case "Scenario/Events":
          // Any value of 2 or more allows all events.
          switch (value) {
            case 0:
              ret.allowedEvents = ScenarioConfig.AllowedEvents.None;
              break;
            case 1:
              ret.allowedEvents = ScenarioConfig.AllowedEvents.NoDisasters;
              break;
            default:
              ret.allowedEvents = ScenarioConfig.AllowedEvents.All;
              break;
          }
          break;

        case "Scenario/Rivals": {
          ScenarioConfig.RivalConfig[] config = null;
          if (value == 0) {
            config = _settings.rivalPhases1;
          }
          else if (value == 1) {
            config = _settings.rivalPhases2;
          }
          else if (value == 2) {
            config = _settings.rivalPhases3;
          }
          // Copied like the price points, so the config gets its own array.
          ret.rivalPhases = new ScenarioConfig.RivalConfig[config.Length];
          Array.Copy(config, ret.rivalPhases, ret.rivalPhases.Length);
          break;
        }
      }
    }

    return ret;
  }

  public void Hide() {
    foreach (Transform t in sceneToggleLayout) {
      // Children are released through Addressables because they were instantiated through it.
      Addressables.ReleaseInstance(t.gameObject);
    }
    foreach (Transform t in layout) {
      Addressables.ReleaseInstance(t.gameObject);
    }
    _elements.Clear();
    _settings = null;
  }

  private void OnSceneToggle(bool isOn, string sceneId) {
    // A toggle turning off is ignored; in a toggle group, the toggle that turns on sets the scene.
    if (isOn) {
      _selectedScene = sceneId;
    }
  }
}
