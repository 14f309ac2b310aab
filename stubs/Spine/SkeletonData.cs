// Stand-in for Spine's runtime data (Spine.SkeletonData, Animation, Skin, Attachment, PointAttachment, BoneData, SlotData, EventData, ExposedList): names and values kept in lists; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
    // A growable list whose backing array is open to the caller, as Spine's runtime hands it out.
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items = new T[4];
        public int Count;

        public T this[int index]
        {
            get => index < Count ? Items[index] : throw new ArgumentOutOfRangeException(nameof(index));
            set
            {
                if (index >= Count)
                    throw new ArgumentOutOfRangeException(nameof(index));
                Items[index] = value;
            }
        }

        public void Add(T item)
        {
            if (Count == Items.Length)
                Array.Resize(ref Items, Items.Length * 2);
            Items[Count++] = item;
        }

        public int IndexOf(T item) => Array.IndexOf(Items, item, 0, Count);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public T Find(Predicate<T> match)
        {
            for (int i = 0; i < Count; i++)
                if (match(Items[i]))
                    return Items[i];
            return default;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return Items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BoneData
    {
        public int Index { get; }
        public string Name { get; }
        public BoneData Parent { get; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Rotation { get; set; }
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;

        public BoneData(int index, string name, BoneData parent)
        {
            Index = index;
            Name = name;
            Parent = parent;
        }
    }

    public class SlotData
    {
        public int Index { get; }
        public string Name { get; }
        public BoneData BoneData { get; }
        public string AttachmentName { get; set; }

        public SlotData(int index, string name, BoneData boneData)
        {
            Index = index;
            Name = name;
            BoneData = boneData;
        }
    }

    public class EventData
    {
        public string Name { get; }
        public int Int { get; set; }
        public float Float { get; set; }
        public string String { get; set; }

        public EventData(string name) => Name = name;
    }

    public class Event
    {
        public EventData Data { get; }
        public float Time { get; }
        public int Int { get; set; }
        public float Float { get; set; }
        public string String { get; set; }

        /// <summary>
        /// Copies the int, float and string defaults from data. Spine's constructor leaves them for
        /// the loader to fill and throws ArgumentNullException on null data; here null data fails
        /// with a NullReferenceException.
        /// </summary>
        public Event(float time, EventData data)
        {
            Time = time;
            Data = data;
            Int = data.Int;
            Float = data.Float;
            String = data.String;
        }

        public override string ToString() => Data.Name;
    }

    public class Animation
    {
        public string Name { get; }
        public float Duration { get; set; }

        // Events the animation raises, by time.
        internal readonly ExposedList<Event> Events = new ExposedList<Event>();

        /// <summary>
        /// Spine's Animation takes its timelines in the constructor and keys events in an
        /// EventTimeline. This one has no timelines, so it poses nothing.
        /// </summary>
        public Animation(string name, float duration)
        {
            Name = name;
            Duration = duration;
        }

        public override string ToString() => Name;
    }

    public abstract class Attachment
    {
        public string Name { get; }

        protected Attachment(string name) => Name = name;

        public override string ToString() => Name;
    }

    // A point placed in a bone's space: the game's anchor points.
    public class PointAttachment : Attachment
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Rotation { get; set; }

        public PointAttachment(string name) : base(name)
        {
        }

        public void ComputeWorldPosition(Bone bone, out float ox, out float oy)
        {
            var p = bone.LocalToWorld(X, Y);
            ox = p.x;
            oy = p.y;
        }
    }

    public class Skin
    {
        readonly Dictionary<(int slot, string name), Attachment> _attachments = new Dictionary<(int, string), Attachment>();

        public string Name { get; }
        internal readonly ExposedList<BoneData> Bones = new ExposedList<BoneData>();

        public Skin(string name) => Name = name ?? throw new ArgumentNullException(nameof(name));

        internal void SetAttachment(int slotIndex, string name, Attachment attachment) => _attachments[(slotIndex, name)] = attachment;

        public Attachment GetAttachment(int slotIndex, string name) =>
            _attachments.TryGetValue((slotIndex, name), out var a) ? a : null;

        // Adds the other skin's bones and attachments (the same attachment objects) to this one.
        public void AddSkin(Skin skin)
        {
            if (skin == null)
                return;
            foreach (var bone in skin.Bones)
                if (!Bones.Contains(bone))
                    Bones.Add(bone);
            foreach (var pair in skin._attachments)
                _attachments[pair.Key] = pair.Value;
        }

        // Adds the other skin's bones and attachments; Spine copies the attachments, which hold no state here.
        public void CopySkin(Skin skin) => AddSkin(skin);

        public override string ToString() => Name;
    }

    public class SkeletonData
    {
        public string Name { get; set; }
        public string Hash { get; set; } = "";
        internal readonly ExposedList<BoneData> Bones = new ExposedList<BoneData>();
        internal readonly ExposedList<SlotData> Slots = new ExposedList<SlotData>();
        internal readonly ExposedList<EventData> Events = new ExposedList<EventData>();
        internal Skin DefaultSkin;
        public ExposedList<Skin> Skins { get; } = new ExposedList<Skin>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        internal BoneData FindBone(string boneName) => Bones.Find(b => b.Name == boneName);

        public int FindSlotIndex(string slotName) => Slots.Find(s => s.Name == slotName)?.Index ?? -1;

        public Skin FindSkin(string skinName) => Skins.Find(s => s.Name == skinName);

        internal EventData FindEvent(string eventDataName) => Events.Find(e => e.Name == eventDataName);

        public Animation FindAnimation(string animationName) => Animations.Find(a => a.Name == animationName);
    }
}
