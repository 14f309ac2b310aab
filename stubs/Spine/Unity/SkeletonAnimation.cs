// Stand-in for Spine-Unity's components (SkeletonDataAsset, which reads its skeleton data file, SkeletonRenderer, SkeletonAnimation, SkeletonGraphic, BoundingBoxFollower): they hold a Skeleton and an AnimationState that their Update advances; nothing is drawn.
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        public TextAsset skeletonJSON;
        public float defaultMix;
        SkeletonData _skeletonData;

        // The data read from the asset's skeleton file; with no file (no art here) it is blank, named after the asset.
        public SkeletonData GetSkeletonData(bool quiet)
        {
            if (_skeletonData == null)
            {
                if (skeletonJSON != null && !string.IsNullOrEmpty(skeletonJSON.text))
                    _skeletonData = SkeletonJsonReader.Read(skeletonJSON.text, name);
                else
                {
                    // Spine-Unity logs an error and returns null when no skeleton file is set;
                    // this stub only warns and builds blank data instead.
                    if (!quiet)
                        Debug.LogWarning($"SkeletonDataAsset '{name}' has no skeleton data file: its skeleton is blank.");
                    _skeletonData = new SkeletonData { Name = name };
                }
            }
            return _skeletonData;
        }
    }

    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        protected Skeleton skeleton;

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return skeleton;
            }
        }

        public virtual void Awake() => Initialize(false);

        public virtual void Initialize(bool overwrite, bool quiet = false)
        {
            if (skeleton != null && !overwrite)
                return;
            // With no asset set, a blank skeleton is built here, whereas Spine-Unity's Initialize
            // returns early and leaves the skeleton null.
            var data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(quiet) : new SkeletonData { Name = name };
            skeleton = new Skeleton(data);
            if (!string.IsNullOrEmpty(initialSkinName) && initialSkinName != "default")
                skeleton.SetSkin(initialSkinName);
        }
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        public string AnimationName;
        public bool loop;
        public float timeScale = 1f;
        Spine.AnimationState _state;

        public Spine.AnimationState state => AnimationState;

        public Spine.AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return _state;
            }
        }

        public override void Initialize(bool overwrite, bool quiet = false)
        {
            if (_state != null && !overwrite)
                return;
            base.Initialize(overwrite, quiet);
            _state = new Spine.AnimationState(new AnimationStateData(skeleton.Data) { DefaultMix = skeletonDataAsset != null ? skeletonDataAsset.defaultMix : 0 });
            if (!string.IsNullOrEmpty(AnimationName))
                _state.SetAnimation(0, AnimationName, loop);
        }

        public virtual void Update() => Update(Time.deltaTime);

        public virtual void Update(float deltaTime)
        {
            var s = AnimationState;
            s.Update(deltaTime * timeScale);
            s.Apply(skeleton);
        }
    }

    public class SkeletonGraphic : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        public string startingAnimation;
        public bool startingLoop;
        public float timeScale = 1f;
        Skeleton _skeleton;
        Spine.AnimationState _state;

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return _skeleton;
            }
        }

        public SkeletonData SkeletonData => Skeleton.Data;

        public Spine.AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return _state;
            }
        }

        public void Initialize(bool overwrite)
        {
            if (_skeleton != null && !overwrite)
                return;
            var data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : new SkeletonData { Name = name };
            _skeleton = new Skeleton(data);
            if (!string.IsNullOrEmpty(initialSkinName) && initialSkinName != "default")
                _skeleton.SetSkin(initialSkinName);
            // The asset's defaultMix is not passed to this state, unlike Spine-Unity, whose
            // SkeletonGraphic takes its mix settings from the asset.
            _state = new Spine.AnimationState(new AnimationStateData(data));
            if (!string.IsNullOrEmpty(startingAnimation))
                _state.SetAnimation(0, startingAnimation, startingLoop);
        }

        public virtual void Update() => Update(Time.deltaTime);

        public virtual void Update(float deltaTime)
        {
            AnimationState.Update(deltaTime * timeScale);
            _state.Apply(_skeleton);
        }

        /// <summary>
        /// Empty in this stub; in Spine-Unity, SkeletonGraphic's LateUpdate rebuilds the mesh from
        /// the skeleton.
        /// </summary>
        public void LateUpdate()
        {
        }
    }

    // Follows a bounding-box slot of a skeleton; it only marks where the box is, with no collider here.
    public class BoundingBoxFollower : MonoBehaviour
    {
    }

    public static class SkeletonExtensions
    {
        public static Vector2 GetSkeletonSpacePosition(this Bone bone) => new Vector2(bone.WorldX, bone.WorldY);

        public static void SetColor(this Skeleton skeleton, Color color)
        {
            skeleton.R = color.r;
            skeleton.G = color.g;
            skeleton.B = color.b;
            skeleton.A = color.a;
        }

        public static Vector3 GetWorldPosition(this Bone bone, Transform spineGameObjectTransform) =>
            spineGameObjectTransform.TransformPoint(new Vector3(bone.WorldX, bone.WorldY));
    }
}
