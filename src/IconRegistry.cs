/*
 * Loads seven sprite atlases through Addressables and serves sprites for potion effects,
 * ingredient groups, notifications, traits, worker portraits, barrels and letters. Initialize must
 * finish as a coroutine before any getter runs, because the dictionaries and atlas fields are only
 * set at its end. Potion icons and worker portraits are built into dictionaries up front.
 * Notification icons and VIP letter backgrounds are cached on first request. The other getters
 * look up their atlas on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.U2D;
using UnityEngine.UI;

public class IconRegistry : MonoBehaviour
{
	/// <summary>
	/// GetPotionEffectIcon indexes this order with (int)state, so it must match the numeric values
	/// of PotionIconState.
	/// </summary>
	private readonly string[] _iconStateNames = new string[4] { "normal", "cauldron-out", "cauldron-in", "greyed" };

	public AssetReferenceSprite yellowEquipmentWarningIcon;

	public AssetReferenceSprite redEquipmentWarningIcon;

	public SpriteAtlas customerSignalsAtlas;

	public SpriteAtlas workerPortraitAtlas;

	private SpriteAtlas _potionEffectIconAtlas;

	private SpriteAtlas _ingredientGroupBackgroundAtlas;

	private SpriteAtlas _notificationIconAtlas;

	private SpriteAtlas _barrelIconsAtlas;

	private SpriteAtlas _communicationsAtlas;

	private Dictionary<PotionEffect, Sprite[]> _potionEffectIcons;

	private Dictionary<string, Sprite> _notificationIcons;

	private Dictionary<string, Sprite> _workerPortraits;

	private Dictionary<int, Sprite> _vipLetterBackgrounds;

	/// <summary>
	/// All seven loads are started before the first yield, so they run side by side; the yields
	/// only wait until each one is complete.
	/// </summary>
	public IEnumerator Initialize()
	{
		UnityEngine.Debug.Log("IconRegistry.Initialize");
		AsyncOperationHandle<SpriteAtlas> iconOp = Addressables.LoadAssetAsync<SpriteAtlas>("AlchemyIcons");
		AsyncOperationHandle<SpriteAtlas> backgroundOp = Addressables.LoadAssetAsync<SpriteAtlas>("IngredientGroupBackgrounds");
		AsyncOperationHandle<SpriteAtlas> statusIconOp = Addressables.LoadAssetAsync<SpriteAtlas>("NotificationIcons");
		AsyncOperationHandle<SpriteAtlas> customerIconOp = Addressables.LoadAssetAsync<SpriteAtlas>("CustomerSignalsAtlas");
		AsyncOperationHandle<SpriteAtlas> workerPortraitOp = Addressables.LoadAssetAsync<SpriteAtlas>("WorkerPortraitAtlas");
		AsyncOperationHandle<SpriteAtlas> barrelIconsOp = Addressables.LoadAssetAsync<SpriteAtlas>("BarrelIconsAtlas");
		AsyncOperationHandle<SpriteAtlas> commOp = Addressables.LoadAssetAsync<SpriteAtlas>("UI/CommunicationsAtlas");
		yield return iconOp;
		yield return backgroundOp;
		yield return statusIconOp;
		yield return customerIconOp;
		yield return workerPortraitOp;
		yield return barrelIconsOp;
		yield return commOp;
		_potionEffectIconAtlas = iconOp.Result;
		_potionEffectIcons = new Dictionary<PotionEffect, Sprite[]>();
		// Each PotionEffect value gets four sprites, one per state name. A value named Foo looks
		// up alchemy-effects-foo-normal through alchemy-effects-foo-greyed. A name missing from
		// the atlas leaves a null in its slot.
		foreach (object effect in Enum.GetValues(typeof(PotionEffect)))
		{
			Sprite[] icons = new Sprite[4];
			string effectName = effect.ToString();
			for (int i = 0; i < 4; i++)
			{
				string effectIconName = $"alchemy-effects-{effectName.ToLower()}-{_iconStateNames[i]}";
				icons[i] = _potionEffectIconAtlas.GetSprite(effectIconName);
			}
			_potionEffectIcons.Add((PotionEffect)effect, icons);
		}
		_ingredientGroupBackgroundAtlas = backgroundOp.Result;
		_notificationIconAtlas = statusIconOp.Result;
		_notificationIcons = new Dictionary<string, Sprite>();
		customerSignalsAtlas = customerIconOp.Result;
		workerPortraitAtlas = workerPortraitOp.Result;
		_workerPortraits = new Dictionary<string, Sprite>();
		// SpriteAtlas.GetSprites returns clones whose names end in "(Clone)". The suffix is
		// stripped so portraits can be found by their plain sprite name. Two sprites with the same
		// name would make Add throw.
		Sprite[] sprites = new Sprite[workerPortraitAtlas.spriteCount];
		workerPortraitAtlas.GetSprites(sprites);
		Sprite[] array = sprites;
		foreach (Sprite portrait in array)
		{
			string portraitName = portrait.name.Replace("(Clone)", "");
			_workerPortraits.Add(portraitName, portrait);
		}
		_barrelIconsAtlas = barrelIconsOp.Result;
		_communicationsAtlas = commOp.Result;
		// Starts empty and is filled only by successful GetVIPLetterBackground calls.
		_vipLetterBackgrounds = new Dictionary<int, Sprite>();
	}

	/// <summary>
	/// Releases atlases obtained in Initialize back to Addressables. Call it only after Initialize
	/// has completed.
	/// </summary>
	public void Shutdown()
	{
		Addressables.Release(_potionEffectIconAtlas);
		Addressables.Release(_ingredientGroupBackgroundAtlas);
		Addressables.Release(_notificationIconAtlas);
		Addressables.Release(customerSignalsAtlas);
		Addressables.Release(workerPortraitAtlas);
		Addressables.Release(_communicationsAtlas);
	}

	/// <summary>
	/// An effect missing from the dictionary logs an error and returns null. Otherwise the state's
	/// integer value picks one of the four sprites.
	/// </summary>
	public Sprite GetPotionEffectIcon(PotionEffect effect, PotionIconState state)
	{
		if (!_potionEffectIcons.TryGetValue(effect, out var icons))
		{
			UnityEngine.Debug.LogError("Icon not found for potion effect " + effect);
			return null;
		}
		return icons[(int)state];
	}

	/// <summary>
	/// The sprite name is built from the group's ShortName. With no split, the Hover state gives
	/// ingredient-types-{ShortName}-hover. With a split, the split name in lowercase goes before
	/// the state. Any state not listed falls back to "normal".
	/// </summary>
	public Sprite GetIngredientGroupBackground(Guid groupId, IngredientSplit split = IngredientSplit.None, IngredientGroupIconState state = IngredientGroupIconState.Normal)
	{
		Database.IngredientGroup group = Database.GetItem<Database.IngredientGroup>(groupId);
		string stateName;
		switch (state)
		{
		case IngredientGroupIconState.OnClick:
			stateName = "onclick";
			break;
		case IngredientGroupIconState.Hover:
			stateName = "hover";
			break;
		case IngredientGroupIconState.Normal:
		default:
			stateName = "normal";
			break;
		}
		string iconName = ((split == IngredientSplit.None) ? $"ingredient-types-{group.ShortName}-{stateName}" : $"ingredient-types-{group.ShortName}-{split.ToString().ToLower()}-{stateName}");
		return _ingredientGroupBackgroundAtlas.GetSprite(iconName);
	}

	/// <summary>
	/// Each name is cached after its first atlas lookup. A null result from a missing sprite is
	/// cached as well, so later calls return null without asking the atlas again.
	/// </summary>
	public Sprite GetNotificationIcon(string name)
	{
		if (!_notificationIcons.TryGetValue(name, out var notificationIcon))
		{
			notificationIcon = _notificationIconAtlas.GetSprite(name);
			_notificationIcons.Add(name, notificationIcon);
		}
		return notificationIcon;
	}

	/// <summary>
	/// The trait name is lowercased, the state suffix is appended, and then underscores become
	/// hyphens. A value named Ab_Cd in the Active state gives icon-ab-cd-active. A state not listed
	/// adds no suffix.
	/// </summary>
	public string GetTraitIconName(WorkerTrait trait, TraitIconState state)
	{
		string traitName = trait.ToString().ToLower();
		string stateName = string.Empty;
		switch (state)
		{
		case TraitIconState.Normal:
			stateName = "";
			break;
		case TraitIconState.Active:
			stateName = "-active";
			break;
		case TraitIconState.Hover:
			stateName = "-hover";
			break;
		}
		return $"icon-{traitName}{stateName}".Replace("_", "-");
	}

	/// <summary>
	/// The atlas is fetched from the asset manager on every call and is not cached here.
	/// </summary>
	public Sprite GetTraitIconByName(string iconName, bool small)
	{
		SpriteAtlas atlas = GameManager.AssetManager.GetAsset<SpriteAtlas>(small ? "TraitsSmallAtlas" : "TraitsNormalAtlas");
		return atlas.GetSprite(iconName);
	}

	public Sprite GetTraitIcon(WorkerTrait trait, bool small, TraitIconState state)
	{
		return GetTraitIconByName(GetTraitIconName(trait, state), small);
	}

	/// <summary>
	/// On a miss, an error is logged and TryGetValue's default null is returned.
	/// </summary>
	public Sprite GetWorkerPortrait(string name)
	{
		if (!_workerPortraits.TryGetValue(name, out var portraitSprite))
		{
			UnityEngine.Debug.LogError("Worker portrait not found: " + name);
		}
		return portraitSprite;
	}

	public Sprite GetBarrelIcon(string name)
	{
		return _barrelIconsAtlas.GetSprite(name);
	}

	/// <summary>
	/// Only sprites that were found are cached. An actor with no LetterBackground field, or with a
	/// sprite missing from the atlas, is looked up again in the dialogue database on every call.
	/// </summary>
	public Sprite GetVIPLetterBackground(int actorId)
	{
		if (_vipLetterBackgrounds.ContainsKey(actorId))
		{
			return _vipLetterBackgrounds[actorId];
		}
		Actor actor = DialogueManager.DatabaseManager.DefaultDatabase.GetActor(actorId);
		string spriteName = ((Asset)actor).LookupValue("LetterBackground");
		if (string.IsNullOrEmpty(spriteName))
		{
			return null;
		}
		Sprite backgroundSprite = _communicationsAtlas.GetSprite(spriteName);
		if (backgroundSprite == null)
		{
			UnityEngine.Debug.LogError("Error loading letter background " + spriteName + " for actor " + ((Asset)actor).Name);
			return null;
		}
		_vipLetterBackgrounds.Add(actorId, backgroundSprite);
		return backgroundSprite;
	}

	/// <summary>
	/// Hover looks up the same sprite name with "-hover" appended. Results are not cached.
	/// </summary>
	public Sprite GetLetterIcon(Actor actor, bool hover)
	{
		string spriteName = ((Asset)actor).LookupValue("LetterIcon");
		if (string.IsNullOrEmpty(spriteName))
		{
			return null;
		}
		if (hover)
		{
			return _communicationsAtlas.GetSprite(spriteName + "-hover");
		}
		return _communicationsAtlas.GetSprite(spriteName);
	}
}
