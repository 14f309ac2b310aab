/*
 * Runs the end-of-game knighting ceremony. StartScene fills the guest list, either with random
 * test workers when fewer than two scenes are loaded or with copies of the live ECS workers, and
 * then starts RunEndScene. That coroutine uses DOTween to walk every guest into a queue. It then
 * repeatedly announces the front guest, plays the knighting animations and calls AdvanceQueue,
 * which sends that guest off, slides the rest forward and reports back through _queueMoved. Any
 * button press shows the skip button for about three seconds and hooks the pause and cancel
 * actions to OnSkipInput; once _skipPressed is set, every wait ends and FinishScene unhooks input
 * and, in the multi-scene case, fades out and hands control back to the UIManager.
 */
using System.Collections.Generic;

using BovineLabs.Event.Systems;

using DG.Tweening;
using DG.Tweening.Core;

using Spine;
using Spine.Unity;

using TMPro;

using Unity.Entities;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

using Object = UnityEngine.Object;

public class EndSceneManager : MonoBehaviour
{
    public float fadeInDuration;
    /// <summary>
    /// Spawn x of guest 0; each later guest spawns queueSpacing further left, so the line forms
    /// offscreen in order. For example, -12 with spacing 1.5 puts guest 3 at -16.5.
    /// </summary>
    public float queueOffscreenStartPos;
    /// <summary>
    /// Target x of the front guest. Guest i stands at queueStartPos - i*queueSpacing, minus
    /// queueSpaceAfterFirst when i &gt; 0, plus a jitter of up to half of queueSpacingRandomness
    /// either way. With 5, 1.5, 1 and 0.4, guest 2 lands at 1 ± 0.2.
    /// </summary>
    public float queueStartPos;
    public float queueSpacing;
    public float queueSpaceAfterFirst;
    public float queueSpacingRandomness;
    /// <summary>
    /// A knighted guest walks to x = -20 over 20/leaveQueueSpeed seconds, whatever its starting x.
    /// </summary>
    public float leaveQueueSpeed;
    public AssetReference workerPrefab;
    public Camera endSceneCamera;
    public SkeletonAnimation regent;
    public SkeletonAnimation announcer;
    /// <summary>
    /// Probability from 0 to 1, compared with Random.value on each advance; the same holds for
    /// customerKnightingAnimationChance per customer per knighting.
    /// </summary>
    public float announcerUsherChance;
    public TextMeshProUGUI workerTitle;
    public int numTestWorkers;
    public string[] knightingWorkerAnimations;
    public float customerKnightingAnimationChance;
    public string[] knightingCustomerAnimations;
    public SkeletonAnimation[] customers;
    public GameObject skipButton;
    public TextMeshProUGUI skipButtonText;

    /// <summary>
    /// Index 0 is the front of the queue. AdvanceQueue removes from the front, and FinishScene
    /// releases whoever is still listed.
    /// </summary>
    List<Guest> _guests = new();
    /// <summary>
    /// Set by the new front guest's tween when it reaches its spot; RunEndScene polls it and resets
    /// it.
    /// </summary>
    bool _queueMoved;
    /// <summary>
    /// True for 0.1 s after the skip button appears, so a press in that window, such as the one
    /// that revealed the button, does not count as a skip.
    /// </summary>
    bool _skipWasJustEnabled;
    /// <summary>
    /// Never reset once set; every wait loop in RunEndScene checks it each frame.
    /// </summary>
    bool _skipPressed;
    /// <summary>
    /// Subscription to any button press, disposed in both FinishScene and OnDisable.
    /// </summary>
    System.IDisposable _skipListener;

    /// <summary>
    /// Test tables combine into the skin name "{profession} {color}" and the title "{level}
    /// {profession}".
    /// </summary>
    readonly string[] _testWorkerProfessions = { "Alchemist", "Clerk", "Gardener", "Greaser", "Manager", "Operator" };
    readonly string[] _testWorkerColors = { "Charcoal", "Flamingo", "Lavender", "Magnolia", "Moss", "Rose", "Sand" };
    readonly string[] _testWorkerLevels = { "Novice", "Adept", "Veteran", "Master", "Grand Master" };

    public void StartScene(string regentSkin = null)
    {
        // With fewer than two scenes loaded, random test guests are used and the GameManager UI is
        // left alone. Otherwise the game's workers are copied, the overlays are hidden and the
        // loading overlay fades over fadeInDuration.
        if (UnityEngine.SceneManagement.SceneManager.sceneCount < 2)
            InitializeTestWorkers();
        else
        {
            CopyWorkers();
            GameManager.UIManager.ShowOverlayCanvases(false);
            GameManager.UIManager.ShowLoadingOverlay(false, fadeInDuration);
        }

        // The coroutine runs on this MonoBehaviour, so it stops if the object is disabled.
        StartCoroutine(RunEndScene(regentSkin));
    }

    void OnDisable()
    {
        // Also undoes OnButtonPress's subscriptions if the object is disabled before FinishScene
        // or the 3 s timeout runs; removing a handler that was never added does nothing.
        _skipListener?.Dispose();
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnSkipInput;
        GameManager.Input.Actions.MainView.Cancel.performed -= OnSkipInput;
    }

    void InitializeTestWorkers()
    {
        // Loads synchronously. Names are split on '\n' and any '\r' is stripped so CRLF files give
        // clean names; the strings are copied before the handle is released.
        var handle = Addressables.LoadAssetAsync<TextAsset>("WorkerNames");
        handle.WaitForCompletion();
        var nameStrings = new List<string>(handle.Result.text.Split('\n'));
        for (int i = 0; i < nameStrings.Count; ++i)
            nameStrings[i] = nameStrings[i].Replace("\r", "").Replace("\n", "");
        Addressables.Release(handle);

        for (int i = 0; i < numTestWorkers; ++i)
        {
            var workerHandle = Addressables.InstantiateAsync(workerPrefab);
            workerHandle.WaitForCompletion();
            var worker = workerHandle.Result;
            var skeletonAnimation = worker.GetComponent<SkeletonAnimation>();
            var data = skeletonAnimation.Skeleton.Data;
            var skin = new Skin("Default");
            // The int form of Random.Range excludes its maximum, so any entry can be picked, and
            // template ranges from 2 to 27.
            string profession = _testWorkerProfessions[Random.Range(0, _testWorkerProfessions.Length)];
            string color = _testWorkerColors[Random.Range(0, _testWorkerColors.Length)];
            int template = Random.Range(2, 28);
            // The profession-and-colour skin is copied first, and the template skin is layered on
            // top.
            skin.CopySkin(data.FindSkin($"{profession} {color}"));
            skin.AddSkin(data.FindSkin($"Template{template}"));
            skeletonAnimation.Skeleton.SetSkin(skin);
            skeletonAnimation.Skeleton.SetSlotsToSetupPose();
            string waitBehavior = SpineAnimation.ExpandAnimation("Waiting in line*", skeletonAnimation.Skeleton.Data);
            // The resolved wait animation is queued with a random delay under 2 s so the idle
            // loops run out of step.
            skeletonAnimation.AnimationState.AddAnimation(0, waitBehavior, loop: true, delay: Random.value * 2);

            string level = _testWorkerLevels[Random.Range(0, _testWorkerLevels.Length)];
            _guests.Add(
                new Guest()
                {
                    obj = worker,
                    skeletonAnimation = skeletonAnimation,
                    name = nameStrings[Random.Range(0, nameStrings.Count)],
                    title = $"{level} {profession}"
                });

            float startPos = queueOffscreenStartPos - (i * queueSpacing);
            worker.transform.position = new Vector3(startPos, 0f, 0f);
        }
    }

    void CopyWorkers()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Selects entities that have Worker.State and have neither Worker.Dismissed nor
        // SoulMirror.Clone.
        var query =
            entityManager
                .CreateEntityQuery(
                    new EntityQueryDesc
                    {
                        All = new[] { ComponentType.ReadOnly<Worker.State>() },
                        None = new[]
                        {
                            ComponentType.ReadOnly<Worker.Dismissed>(), ComponentType.ReadOnly<SoulMirror.Clone>()
                        }
                    });
        // TempJob allocation, disposed together with the query after the loop.
        var entities = query.ToEntityArray(Unity.Collections.Allocator.TempJob);

        for (int i = 0; i < entities.Length; ++i)
        {
            Entity entity = entities[i];
            var handle = Addressables.InstantiateAsync(workerPrefab);
            handle.WaitForCompletion();
            var worker = handle.Result;
            var skeletonAnimation = worker.GetComponent<SkeletonAnimation>();
            var data = skeletonAnimation.Skeleton.Data;
            var skin = new Skin("Default");
            var animationSkin = entityManager.GetComponentData<AnimationSkin>(entity);

            var skinName = animationSkin.DefaultSkinName;
            // An empty DefaultSkinName falls back to "Template". If the named skin is not found
            // and the name contains "witch" in any case, the special witch skin is used.
            Skin spine = data.FindSkin(skinName.Length > 0 ? skinName.ToString() : "Template");
            if (spine == null && animationSkin.DefaultSkinName.ToString().ToLower().Contains("witch"))
                spine = data.FindSkin("Special Trailer Witch Rose");

            skin.CopySkin(spine);

            bool specialUseSkin = false;

            // The first database WorkerSkin with a matching name decides SpecialUse. With no match
            // it stays false, so the uniform is layered on whenever it exists.
            foreach (Database.WorkerSkin skinElement in Database.GetItems<Database.WorkerSkin>())
            {
                if (skinElement.Name == spine.Name)
                {
                    specialUseSkin = skinElement.SpecialUse;
                    break;
                }
            }
            
            if (!specialUseSkin)
            {
                var uniformSkin = data.FindSkin(animationSkin.UniformSkinName.ToString());

                if (uniformSkin != null)
                    skin.AddSkin(uniformSkin);
            }
            
            skeletonAnimation.Skeleton.SetSkin(skin);
            skeletonAnimation.Skeleton.SetSlotsToSetupPose();

            string waitBehavior = SpineAnimation.ExpandAnimation("Waiting in line*", skeletonAnimation.Skeleton.Data);
            skeletonAnimation.AnimationState.AddAnimation(0, waitBehavior, loop: true, delay: Random.value * 2);

            var npc = entityManager.GetComponentData<NPC.State>(entity);
            var workerState = entityManager.GetComponentData<Worker.State>(entity);
            var skills = entityManager.GetBuffer<Worker.Skill>(entity);

            // The skill buffer is indexed by the profession's enum value; that skill's value
            // together with the profession gives the title.
            string title = Worker.GetWorkerTitle(workerState.Profession, skills[(int)workerState.Profession].Value);

            _guests.Add(
                new Guest()
                {
                    obj = worker,
                    skeletonAnimation = skeletonAnimation,
                    name = Worker.GetLocalizedName(npc.Name.ToString()),
                    title = title
                });

            // Same offscreen layout as the test path.
            float startPos = queueOffscreenStartPos - (i * queueSpacing);
            worker.transform.position = new Vector3(startPos, 0f, 0f);
        }

        entities.Dispose();
        query.Dispose();
    }

    System.Collections.IEnumerator RunEndScene(string regentSkin)
    {
        // The regent skin changes only when a name is given.
        if (!string.IsNullOrEmpty(regentSkin))
            regent.Skeleton.SetSkin(regentSkin);
            
        skipButtonText.text = $"[ESC] <sprite name=\"RMB\"> {Localize.GetText("Menu/Continue")}";
        
        // Input is not listened for until the fade-in is over, so the skip button cannot appear
        // during it.
        yield return new WaitForSeconds(fadeInDuration);

        _skipListener = InputSystem.onAnyButtonPress.Call(OnButtonPress);

        // Walk everyone into the scene
        float wait = 0f;
        for (int i = 0; i < _guests.Count; ++i)
        {
            float endPos = queueStartPos
                - (i * queueSpacing)
                + ((Random.value - 0.5f) * queueSpacingRandomness);
            // The front guest gets the extra gap as well.
            if (i > 0) endPos -= queueSpaceAfterFirst;

            var guest = _guests[i];
            var sequence = DOTween.Sequence();
            // Random start delay of under 1 s.
            sequence.AppendInterval(Random.value);
            sequence.AppendCallback(
                () => guest.skeletonAnimation.AnimationState.SetAnimation(
                    0,
                    "Walk",
                    loop: true));

            var transform = guest.obj.transform;

            // 2 ± 0.125 units per second. Each duration is distance over speed, measured from the
            // guest's x when the sequence is built.
            float speed = 2f + ((Random.value - 0.5f) / 4f);
            if (i == 0)
            {
                // Only the front guest's walk time is kept. The wait loop below allows wait + 1 s,
                // which covers that walk plus its start delay of under 1 s; for example, going
                // from -10 to 4 at speed 2 gives 7 s, so the loop waits 8 s.
                wait = (endPos - transform.position.x) / speed;
            }

            // Sequences are not stored; each one plays through on its own.
            sequence.Append(transform.DOMoveX(endPos, (endPos - transform.position.x) / speed).SetEase(Ease.Linear));
            sequence.AppendCallback(
                () =>
                {
                    string waitBehavior = SpineAnimation.ExpandAnimation(
                        "Waiting in line*",
                        guest.skeletonAnimation.Skeleton.Data);
                    guest.skeletonAnimation.AnimationState.SetAnimation(0, waitBehavior, loop: true);
                });
        }

        regent.AnimationState.SetAnimation(0, "Greeting", loop: false);
        regent.AnimationState.AddAnimation(0, "Idle", loop: true, delay: 0f);

        float timeAtAllWalkInFinish = Time.time;
        // Polled every frame so a skip ends the wait at once.
        while (!_skipPressed && Time.time < (timeAtAllWalkInFinish + wait + 1f))
            yield return null;

        // Knight workers
        
        while (!_skipPressed && _guests.Count > 0)
        {
            // TMP rich text shows the name 4 points larger, with the title on the next line.
            var currentWorker = _guests[0];
            workerTitle.text = $"<size=+4>{currentWorker.name}</size>\n{currentWorker.title}";

            // Start announcement
            announcer.AnimationState.SetAnimation(0, "Name Announcer", loop: false);
            announcer.AnimationState.AddAnimation(0, "Idle Announcer", loop: true, delay: 0f);

            // The final Idle is not looped.
            regent.AnimationState.SetAnimation(0, "Knighting", loop: false);
            regent.AnimationState.AddAnimation(0, "Smile", loop: false, delay: 0f);
            regent.AnimationState.AddAnimation(0, "Idle", loop: false, delay: 0f);

            // Each customer rolls on its own and starts after a random delay under 1 s. The
            // animation name is resolved against that customer's skeleton.
            foreach (SkeletonAnimation customer in customers)
            {
                if (Random.value < customerKnightingAnimationChance)
                {
                    var sequence = DOTween.Sequence();
                    sequence.AppendInterval(Random.value);
                    sequence.AppendCallback(
                        () =>
                        {
                            // Play knighting animation
                            string animation =
                                knightingCustomerAnimations[Random.Range(0, knightingCustomerAnimations.Length)];
                            animation = SpineAnimation.ExpandAnimation(animation, customer.Skeleton.Data);
                            customer.AnimationState.SetAnimation(0, animation, loop: false);
                        });
                }
            }

            // Start knight
            var skeleton = currentWorker.skeletonAnimation.AnimationState;
            // Clears the wait loop, plays the kneel, then queues a random knighting animation;
            // completion is tracked on that queued entry.
            skeleton.SetEmptyAnimation(0, 0f);
            skeleton.SetAnimation(0, "Knighting/Kneel", loop: false);
            var kneelComplete =
                new WaitForSpineAnimationComplete(
                    skeleton.AddAnimation(
                        0,
                        knightingWorkerAnimations[Random.Range(0, knightingWorkerAnimations.Length)],
                        loop: false,
                        delay: 0f));

            // The enumerator is stepped by hand instead of yielded, so _skipPressed is checked
            // every frame.
            System.Collections.IEnumerator enumerator = kneelComplete;

            while (!_skipPressed && enumerator.MoveNext())
                yield return null;

            // A skip during the kneel leaves without advancing; the guest stays listed and is
            // released in FinishScene.
            if (_skipPressed)
                break;

            // Only a remaining guest who becomes the new front sets _queueMoved. If the list is
            // now empty nothing sets it, so the Count check ends the wait.
            AdvanceQueue();
            while (!_queueMoved && _guests.Count > 0)
                yield return null;
            _queueMoved = false;

            workerTitle.text = "";
        }

        // A natural finish holds for 5 s; a skip goes straight on.
        if (!_skipPressed)
            yield return new WaitForSeconds(5.0f);

        yield return FinishScene();
    }

    System.Collections.IEnumerator FinishScene()
    {
        // Stops all further skip handling before the scene is torn down.
        _skipListener?.Dispose();
        skipButton.SetActive(false);
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnSkipInput;
        GameManager.Input.Actions.MainView.Cancel.performed -= OnSkipInput;

        // In single-scene runs nothing more happens here. Guests who already left were released by
        // their own tween callbacks.
        if (UnityEngine.SceneManagement.SceneManager.sceneCount >= 2)
        {
            GameManager.UIManager.ShowLoadingOverlay(true, 2.0f);
            yield return new WaitForSeconds(2.0f);
            foreach (Guest guest in _guests)
                Addressables.ReleaseInstance(guest.obj);
            GameManager.UIManager.StartCoroutine(GameManager.UIManager.ReturnFromEndScene());
        }
    }

    void AdvanceQueue()
    {
        var front = _guests[0];
        // ScaleX = -1 turns the guest to face away, and sorting order 10 draws them in front of
        // the queue.
        front.skeletonAnimation.AnimationState.SetAnimation(0, "Walk Happy", loop: true);
        front.skeletonAnimation.Skeleton.ScaleX = -1.0f;
        front.obj.gameObject.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder = 10;

        if (Random.value < announcerUsherChance)
        {
            announcer.AnimationState.SetAnimation(0, "Usher Announcer", loop: false);
            announcer.AnimationState.AddAnimation(0, "Idle Announcer", loop: true, delay: 0f);
        }
        else
        {
            announcer.AnimationState.SetAnimation(0, "Idle Announcer", loop: true);
        }

        // Removed from _guests at once, so only the tween's completion callback releases this
        // instance.
        front.obj.transform.DOMoveX(-20, 20f / leaveQueueSpeed).OnComplete(() => Addressables.ReleaseInstance(front.obj));
        _guests.RemoveAt(0);

        for (int i = 0; i < _guests.Count; ++i)
        {
            var guest = _guests[i];
            // The same layout formula with the shifted indexes moves each guest up one slot.
            float endPos = queueStartPos
                - (i * queueSpacing)
                + ((Random.value - 0.5f) * queueSpacingRandomness);
            if (i > 0) endPos -= queueSpaceAfterFirst;

            var sequence = DOTween.Sequence();
            // Start delay under 0.5 s; speed is anywhere from 1 to 2.
            sequence.AppendInterval(Random.value / 2);
            sequence.AppendCallback(
                () => guest.skeletonAnimation.AnimationState.SetAnimation(0,"Walk",loop: true));

            var transform = guest.obj.transform;

            float speed = Random.Range(1f, 2f);
            // Append returns the sequence, so SetEase applies to the whole sequence: linear for
            // the new front, OutQuad for the others.
            sequence.Append(transform.DOMoveX(endPos, (endPos - transform.position.x) / speed))
                .SetEase(i == 0? Ease.Linear : Ease.OutQuad);

            // The new front keeps its Walk loop and signals _queueMoved, since it kneels next; the
            // others return to their wait loop.
            if (i == 0)
            {
                
                sequence.AppendCallback(() => _queueMoved = true);
            }
            else
            {
                sequence.AppendCallback(
                    () =>
                    {
                        string waitBehavior = SpineAnimation.ExpandAnimation(
                            "Waiting in line*",
                            guest.skeletonAnimation.Skeleton.Data);
                        guest.skeletonAnimation.AnimationState.SetAnimation(0, waitBehavior, loop: true);
                    });
            }
        }
    }

    /// <summary>
    /// The activeSelf check stops repeated presses from adding handlers twice. The button stays up
    /// for 0.1 s of guard time plus 3 s, then hides and unhooks itself.
    /// </summary>
    void OnButtonPress(InputControl input)
    {
        if (skipButton.activeSelf)
            return;

        _skipWasJustEnabled = true;
        skipButton.SetActive(true);
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnSkipInput;
        GameManager.Input.Actions.MainView.Cancel.performed += OnSkipInput;

        var sequence = DOTween.Sequence();
        sequence.AppendInterval(0.1f);
        sequence.AppendCallback(() => _skipWasJustEnabled = false);
        sequence.AppendInterval(3.0f);
        sequence.AppendCallback(
            () =>
            {
                skipButton.SetActive(false);
                GameManager.Input.Actions.MainView.PauseMenu.performed -= OnSkipInput;
                GameManager.Input.Actions.MainView.Cancel.performed -= OnSkipInput;
            });
    }
    
    public void OnSkipInput(InputAction.CallbackContext ctx)
    {
        // Counts only while the button is visible and past its 0.1 s guard.
        if (!skipButton.activeSelf || _skipWasJustEnabled)
            return;

        _skipPressed = true;
    }

    public void OnSkipButton()
    {
        // Sets the skip without the visibility or guard checks that OnSkipInput makes.
        _skipPressed = true;
    }

    /// <summary>
    /// One queue member: its spawned instance, its skeleton, and the name and title shown on
    /// screen.
    /// </summary>
    class Guest
    {
        public GameObject obj;
        public SkeletonAnimation skeletonAnimation;
        public string name;
        public string title;
    }
}
