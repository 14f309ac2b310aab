/*
 * Holds the tutorial configuration as an asset created from the editor's asset menu. It covers
 * modules with their barks, contextual barks, the goal hierarchy, bark-driven goal switching, and
 * shared timing, video and layout settings. TutorialGoals reads goalSubs and goalModules from it
 * through GameManager.Config. The file also declares runtime containers that wrap modules and
 * barks, and serializable records for highlight graphics, camera moves, toggled objects and
 * dimming items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

[CreateAssetMenu(menuName = "PT/Tutorial Data")]
public class TutorialData : ScriptableObject
{
    /// <summary>
    /// A tutorial module identified by id, holding its barks in a list.
    /// </summary>
    [Serializable]
    public class TutorialModule
    {
        [Tooltip("ID\nFor this tutorial module. DO NOT CHANGE!")]
        public string id;

        [Tooltip("GOALS\nList of tutorial barks for this module.")]
        public List<TutorialBark> barks;

        /// <summary>
        /// Shallow copy: the new module gets its own list, so adding or removing barks leaves the
        /// source alone, but the TutorialBark objects are shared and field edits show in both. A
        /// null source or a null barks list throws.
        /// </summary>
        public TutorialModule(TutorialModule copyModule)
        {
            id = copyModule.id;
            barks = new List<TutorialBark>(copyModule.barks);
        }
    }

    /// <summary>
    /// Settings for one bark; for the number and flag fields, 0 or false is what an unset field
    /// holds.
    /// </summary>
    [Serializable]
    public class TutorialBark
    {
        /// <summary>
        /// TutorialGoals compares this id with the bark ids it receives and with
        /// TutorialGoalBark.barkId, so renaming it breaks every goal entry that names the old id.
        /// </summary>
        [Header("System")]

        [Tooltip("ID\nFor tutorial and localization. DO NOT CHANGE!")]
        public string id;

        [Tooltip("TAKES FOCUS\nIf this is selected, only this bark can be interacted with")]
        public bool takesFocus;

        [Tooltip("FORCE VISIBLE\nForce this to become visible immediately upon triggering, even if a module is active (this applies only to contextual barks).")]
        public bool forceVisible;

        [Header("Pausing")]

        [Tooltip("PAUSE GAME\nIf this is selected, game will pause when this bark is shown")]
        public bool pauseGame;

        [Tooltip("UNPAUSE GAME\nIf this is selected, game will unpause when this bark is shown")]
        public bool unpauseGame;

        [Tooltip("UNPAUSE ON OK\nIf this is selected, game will unpause when continue is pressed")]
        public bool unpauseOnOk;

        [Header("Visuals")]

        [Tooltip("SHOW PORTRAIT\nDisplays portrait.")]
        public bool showPortrait;

        [Tooltip("SHOW NEXT BUTTON\nDisplays button to move to the next tutorial in sequence (if this bark is part of sequence).")]
        public bool showNextButton;

        [Tooltip("DISABLE NEXT BUTTON\nNext button is disabled, until specifically enabled again (via code).")]
        public bool disableNextButton;

        [Tooltip("SHOW OK BUTTON\nDisplays button which hides this specific tutorial bark.")]
        public bool showOKButton;

        [Tooltip("DON'T SHOW BUTTON\nOverride to not show buttons even if this bark is the last of the module.")]
        public bool dontShowButtons;

        [Header("Position")]

        [Tooltip("POSITION\nChoose one of the nine positions on the screen where the window will be shown.")]
        public RectTransformPositions position;

        [Tooltip("POSITION OFFSET\nMoves window from its default position.\n\nPositive values will move window towards the center of screen and negative values will move it away from center of screen.\n\nIf 'middle' is selected: positive Y moves window up and negative Y moves window down.\n\nIf 'center' is selected: positive X moves window right and negative X moves window left.")]
        public Vector2 positionOffset;

        [Header("Minimized Position")]

        [Tooltip("MINIMIZED\nDefault: Minimized window will be placed in Bottom Center.\n\nParentPosition: Minimized window will be placed in the position of the parent.\n\nSeparatePosition: Minimized window will be placed in the position set in 'Minimized Separate Position' (with possible offset).")]
        public MinimizedPosition minimized;

        [Tooltip("MINIMIZED POSITION\nSet the Separate Position of minimized window (only if 'Separate Position' is selected as 'Minimized' option).")]
        public RectTransformPositions minimizedPosition;

        [Tooltip("MINIMIZED OFFSET\nOffset of minimized window (only if 'Separate Position' is selected as 'Minimized' option)")]
        public Vector2 minimizedOffset;

        [Header("Size")]

        [Tooltip("BARK WIDTH OFFSET\nThe width of this specific bark (overrides the global bark width).")]
        public float barkWidthOffset;

        [Header("Timer")]

        [Tooltip("USE TIMER\nDefine whether the tutorial bark will hide after a set time.")]
        public bool useTimer;

        [Tooltip("TIMER VALUE\nDefine how long timer takes before hiding bark.")]
        public float timerValue;

        [Tooltip("GOAL DELAY\nDefine how long should the delay be for this bark to show the goal.")]
        public float goalDelay;

        [Tooltip("CAMERA ZOOM DURATION\nHow many seconds will it take for camera to move to the target object (can be fractions, like 0.5 seconds). Settings this to something other than zero will override global variable.")]
        public float cameraZoomDuration;

        [Header("Video")]

        [Tooltip("VIDEO\nVideo to show during bark.")]
        public VideoClip video;

        [Tooltip("VIDEO POSITION\nWhere will the video panel align itself around the bark.")]
        public TutorialVideoPositions videoPosition;

        [Tooltip("VIDEO POSITION OFFSET\nOffset for video position (for example, bottom values needs this so video panel won't overlap the Ok or Next buttons).")]
        public Vector2 videoPositionOffset;

        [Tooltip("VIDEO SIZE OVERRIDE\nThis will override the global video size.")]
        public Vector2 videoSizeOverride;
    }

    /// <summary>
    /// One parent goal and its sub-goals. TutorialGoals completes the parent once every id in
    /// subIds is played, and un-completes it when any of them is removed. A parent can itself
    /// appear in another item's subIds, which makes the hierarchy deeper. Only the first item
    /// naming a given sub-goal is consulted, so a sub-goal listed under two parents updates only
    /// the first.
    /// </summary>
    [Serializable]
    public class TutorialGoalItem
    {
        public string id;
        public List<string> subIds;
    }

    /// <summary>
    /// Goal switching for one tutorial module; TutorialGoals uses only the first entry whose
    /// moduleId equals the current module's id.
    /// </summary>
    [Serializable]
    public class TutorialGoalModule
    {
        [Tooltip("ID\nModule that contains barks with tutorial goals")]
        public string moduleId;

        [Tooltip("BARKS\nGoal barks for automatic activation/deactivation of goals.")]
        public List<TutorialGoalBark> barks;
    }

    /// <summary>
    /// Applied when its bark is checked, in this order: deactivateAll clears every active goal,
    /// then activate, then deactivate. Example: activate [G1] with deactivate [G1] leaves G1
    /// inactive. List position also matters, because the next entry turns off this entry's
    /// deactivate ids again if they are active.
    /// </summary>
    [Serializable]
    public class TutorialGoalBark
    {
        [Tooltip("ID\nReact to this tutorial bark id")]
        public string barkId;

        [Tooltip("ACTIVATE\nWhat goals should be activated when that tutorial bark id is activated.")]
        public List<string> activate;

        [Tooltip("DEACTIVATE\nWhat goals should be deactivated when that tutorial bark id is activated.")]
        public List<string> deactivate;

        [Tooltip("DEACTIVATE ALL\nIf this is selected, all currently activated goals are deactivated prior to activating the new ones.")]
        public bool deactivateAll;
    }

    public enum MinimizedPosition
    {
        DefaultPosition,
        ParentPosition,
        SeparatePosition
    }

    [Tooltip("TUTORIAL MODULES\nTutorial modules, their barks and goals should be filled here.")]
    public List<TutorialModule> tutorialModules;

    [Tooltip("SPECIAL BARKS\nSpecial (aka contextual) barks should be filled here.")]
    public List<TutorialBark> contextualBarks;

    /// <summary>
    /// Searched front to back by TutorialGoals.CheckCompletion and IsSubGoal.
    /// </summary>
    [Tooltip("TUTORIAL GOAL ITEMS\nTutorial goals.")]
    public List<TutorialGoalItem> goalSubs;

    /// <summary>
    /// Searched front to back by TutorialGoals.CheckBark; any entry with a moduleId already used
    /// earlier in the list is never reached.
    /// </summary>
    [Tooltip("TUTORIAL GOAL MODULES\nGoal modules that need activation/deactivation on specific tutorial bark.")]
    public List<TutorialGoalModule> goalModules;

    [Tooltip("PASSIVE GOALS\nGoals that are not completed with checkmark.")]
    public List<String> passiveGoals;

    [Tooltip("ANIMATION DELAY\nHow many seconds will the animation panel be shown between two barks (can be fractions, like 0.5 seconds).")]
    public float animationDelay;

    [Tooltip("USE GOAL DELAY\nShould the system use goal delay.")]
    public bool useGoalDelay;

    [Tooltip("GOAL DELAY\nHow many seconds will changing panel be delayed between two barks (can be fractions, like 0.5 seconds).")]
    public float goalDelay;

    [Tooltip("CAMERA ZOOM DURATION\nHow many seconds will it take for camera to move to the target object (can be fractions, like 0.5 seconds).")]
    public float cameraZoomDuration;

    [Tooltip("VIDEO SIZES\nVideo window will cycle through these size when size button is clicked (only applicable to barks with video attached).")]
    public List<Vector2> videoSizes;

    [Tooltip("DEFAULT VIDEO SIZE\nThis will define which size in the video sizes list is the default size the video will start at.")]
    public int defaultVideoSize;

    [Tooltip("CUSTOMER SPAWN POSITION\nThis will define where the customers spawned by tutorial will spawn (positive value is to left of the center of the build area).")]
    public int customerSpawnPosition;

    [Tooltip("MONEY TRESHOLD\nIf player's money goes below this, the corresponding contextual tutorial will warn them.")]
    public int moneyThreshold;

    [Tooltip("DEFAULT BARK WIDTH\nThe default width of all barks (can be overridden on per bark basis).")]
    public float defaultBarkWidth;
}

/// <summary>
/// Wraps a module by reference without copying it, so changes made through module affect the same
/// TutorialModule object the caller passed in.
/// </summary>
public class TutorialModuleContainer
{
    public TutorialData.TutorialModule module;

    public TutorialModuleContainer(TutorialData.TutorialModule module_)
    {
        this.module = module_;
    }
}

/// <summary>
/// Pairs a bark, held by reference, with an int graphicState that starts at 0 for each new
/// container.
/// </summary>
public class TutorialBarkContainer
{
    public TutorialData.TutorialBark bark;
    public int graphicState;

    public TutorialBarkContainer(TutorialData.TutorialBark bark_)
    {
        this.bark = bark_;
        this.graphicState = 0;
    }
}

/// <summary>
/// Groups graphics under an id: a list of TutorialGraphicList, each holding several graphic items,
/// plus objects to toggle.
/// </summary>
[Serializable]
public class TutorialGraphicState
{
    public string id;
    public List<TutorialGraphicList> barkGraphicState;
    public List<TutorialToggleItem> toggleObjects;
}

[Serializable]
public class TutorialGraphicList
{
    public List<TutorialGraphicItem> visualItems;
}

/// <summary>
/// Each constructor fills one target: the first sets rect and leaves form null, and the second sets
/// form and leaves rect null. A null third argument selects the RectTransform overload, since
/// RectTransform derives from Transform. The camera offset is built from X and Y with Z fixed at 0;
/// by default there is no camera move and zoom is 0.
/// </summary>
[Serializable]
public class TutorialGraphicRect
{
    public string id;
    public string targetName;
    public RectTransform rect;
    public Transform form;
    public bool cameraMove;
    public float cameraZoom;
    public Vector3 cameraOffset;

    public TutorialGraphicRect(string id_, string targetName_, RectTransform rect_, bool cameraMove_ = false, float cameraZoom_ = 0f, float cameraOffsetX = 0f, float cameraOffsetY = 0f)
    {
        this.id = id_;
        this.targetName = targetName_;
        this.rect = rect_;
        this.cameraZoom = cameraZoom_;
        this.cameraMove = cameraMove_;
        this.cameraOffset = new Vector3(cameraOffsetX, cameraOffsetY, 0f);
    }

    public TutorialGraphicRect(string id_, string targetName_, Transform form_, bool cameraMove_ = false, float cameraZoom_ = 0f, float cameraOffsetX = 0f, float cameraOffsetY = 0f)
    {
        this.id = id_;
        this.targetName = targetName_;
        this.form = form_;
        this.cameraZoom = cameraZoom_;
        this.cameraMove = cameraMove_;
        this.cameraOffset = new Vector3(cameraOffsetX, cameraOffsetY, 0f);
    }
}

/// <summary>
/// Pairs an id with a worker name; both are set only by the constructor.
/// </summary>
[Serializable]
public class TutorialGraphicWorker
{
    public string id;
    public string workerName;

    public TutorialGraphicWorker(string id_, string workerName_)
    {
        this.id = id_;
        this.workerName = workerName_;
    }
}

/// <summary>
/// One highlight graphic and how its target is found. TutorialCircleObject.Initialize takes a
/// circle type, animation, hover, arrow and canvas order of the same kinds, and there a canvas
/// order of 0 becomes 10.
/// </summary>
[Serializable]
public class TutorialGraphicItem
{
    [Header("Graphics")]

    [Tooltip("SHOW ITEM\nWhat item to show")]
    public TutorialShowItems showItem;

    [Tooltip("CIRCLE TYPE\nWhich type of circle should show (only used if 'Show Item' is 'Circle'")]
    public TutorialCircles circleType;

    [Tooltip("ARROW DIRECTION\nWhich direction arrow should point (only used if 'Show Item' is 'Arrow'")]
    public TutorialArrowDirections arrowDirection;

    [Tooltip("DISABLE ANIMATION\nShould the graphic (arrow/circle) not be animated")]
    public bool disableAnimation;

    [Tooltip("HOVER MOUSE ICON\nShould the circle have hover mouse icon instead of normal mouse icon (only used if 'Show Item' is 'Circle'")]
    public bool hoverMouseIcon;

    [Tooltip("SHOW DRAG ARROW\nShow the arrow for dragging.")]
    public bool showDragArrow;

    [Tooltip("CANVAS ORDER\nSet the canvas sort order for this item (leave empty for normal UI canvas sort order)")]
    public int canvasOrder;

    [Tooltip("CUSTOM SPRITE FOR DIMMING\nOverwrite automatic sprite fetching with custom sprite")]
    public Sprite customSpriteForDimming;

    [Tooltip("USE TARGET IMAGE FOR DIMMING\nUse target image values for width, height and preserve aspect ratio")]
    public bool useTargetImageForDimming;

    [Tooltip("USE TARGET RECTRANSFORM FOR DIMMING\nUse target rectransform values for width and height")]
    public bool useTargetRecttransformForDimming;

    /// <summary>
    /// The tooltip text is joined with + across lines into one constant string.
    /// </summary>
    [Header("Target")]

    [Tooltip("TARGET METHOD\nHow should the target object be retrieved\n" +
        "> Target Object: uset this object\n" +
        "> Find By Name: Search for object with this name\n" +
        "> Find Child By Name: Find child by name under Target Object\n" +
        "> Random Child: pick random child object\n" +
        "> SpecialRect: find the specially defined RecTransform\n" +
        "> Get Process Name: Find the one with the process name under Target Object\n" +
        "> All Children: Get all children under Target Object, but ignore anything with a name set in Target Name (separate different names with |-symbol)\n" +
        "> FindChildByLocalization: Find a child under Target Object with name checked through localization")]
    public TutorialTarget targetMethod;

    [Tooltip("TARGET OBJECT\nTarget transform where to show the item")]
    public RectTransform targetObject;

    [Tooltip("TARGET NAME\nWhat is the name of the object should be used for target (only used if Target Object is empty)")]
    public string targetName;

    [Tooltip("TARGET OFFSET\nWhat is the offset from target's position")]
    public Vector2 targetOffset;

    [Tooltip("TARGET ACTIVE\nShould the target be active to be targeted (also canvas group alpha needs to be 1 for targeting by random child).")]
    public bool targetActive;

    [Tooltip("CAMERA MOVE TO TARGET\nCamera will move to target when the bark is shown (if possible).")]
    public bool cameraMoveToTarget;

    [Tooltip("CAMERA MOVE TO TARGET OFFSET\n.Offset for when camera will move to target")]
    public Vector3 cameraMoveToTargetOffset;

    [Tooltip("CAMERA ZOOM TO TARGET\nIf camera will move to target (previous variable) it will also zoom this value.")]
    public float cameraZoomToTarget;

    [Tooltip("VISIBLE CHECK\nCheck that target object is visible inside target RectTransform.")]
    public bool visibleCheck;

    [Tooltip("VISIBLE RECT\nRectTransform to test against target object's visibility.")]
    public RectTransform visibleRect;

    [Tooltip("SQUARE SIZE OFFSET\nSquare size offset changes square size (positive value is larger than target, negative value is smaller than target).")]
    public Vector2 squareSizeOffset;
}

[Serializable]
public class TutorialToggleItem
{
    [Tooltip("TOGGLE METHOD\nHow to toggle")]
    public TutorialDisable toggleMethod;

    [Tooltip("TOGGLE OBJECT\nWhat to toggle")]
    public GameObject toggleObject;

    [Tooltip("AFFECT CHILDREN\nGo through child objects and affect them also")]
    public bool affectChildren;
}

/// <summary>
/// Graphic items grouped under a limit string; TutorialGraphicModule below groups them by an id and
/// a state string.
/// </summary>
[Serializable]
public class TutorialGraphicLimit
{
    public string limit;
    public List<TutorialGraphicItem> moduleGraphic;
}

[Serializable]
public class TutorialGraphicModule
{
    public string id;
    public string state;
    public List<TutorialGraphicItem> moduleGraphic;
}

/// <summary>
/// Records an item with a parent and a child index as given; the class itself neither reads nor
/// applies them.
/// </summary>
[Serializable]
public class TutorialDimmerItem
{
    public Transform item;
    public Transform parent;
    public int childIndex;

    public TutorialDimmerItem(Transform item_, Transform parent_, int childIndex_)
    {
        this.item = item_;
        this.parent = parent_;
        this.childIndex = childIndex_;
    }
}
