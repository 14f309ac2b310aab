// Stand-in for Spine's Spine.Skeleton, Bone and Slot: the posed instance of a SkeletonData with its skin, bones, slots, flip and alpha; nothing is drawn.
using System;

namespace Spine
{
    public class Bone
    {
        public BoneData Data { get; }
        public Skeleton Skeleton { get; }
        public Bone Parent { get; }
        internal float X;
        internal float Y;
        internal float Rotation;
        internal float ScaleX;
        internal float ScaleY;

        public Bone(BoneData data, Skeleton skeleton, Bone parent)
        {
            Data = data;
            Skeleton = skeleton;
            Parent = parent;
            SetToSetupPose();
        }

        internal void SetToSetupPose()
        {
            X = Data.X;
            Y = Data.Y;
            Rotation = Data.Rotation;
            ScaleX = Data.ScaleX;
            ScaleY = Data.ScaleY;
        }

        // A point in this bone's space, in the skeleton's space (bone chain, then the skeleton's flip and offset).
        internal (float x, float y) LocalToWorld(float localX, float localY)
        {
            float r = Rotation * (float)Math.PI / 180f;
            float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
            float x = localX * ScaleX, y = localY * ScaleY;
            float px = X + x * cos - y * sin;
            float py = Y + x * sin + y * cos;
            if (Parent != null)
                return Parent.LocalToWorld(px, py);
            return (px * Skeleton.ScaleX, py * Skeleton.ScaleY);
        }

        /// <summary>
        /// Computed anew from the local pose on each read, so it follows pose changes without
        /// UpdateWorldTransform. In Spine, WorldX holds the value from the last
        /// UpdateWorldTransform call.
        /// </summary>
        public float WorldX => LocalToWorld(0, 0).x;
        public float WorldY => LocalToWorld(0, 0).y;

        public override string ToString() => Data.Name;
    }

    public class Slot
    {
        public SlotData Data { get; }
        public Bone Bone { get; }
        public Skeleton Skeleton => Bone.Skeleton;
        public Attachment Attachment { get; set; }

        public Slot(SlotData data, Bone bone)
        {
            Data = data;
            Bone = bone;
        }

        public override string ToString() => Data.Name;
    }

    public class Skeleton
    {
        public SkeletonData Data { get; }
        internal readonly ExposedList<Bone> Bones = new ExposedList<Bone>();
        internal readonly ExposedList<Slot> Slots = new ExposedList<Slot>();
        public Skin Skin { get; private set; }
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public float R { get; set; } = 1f;
        public float G { get; set; } = 1f;
        public float B { get; set; } = 1f;
        public float A { get; set; } = 1f;

        public Skeleton(SkeletonData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            foreach (var boneData in data.Bones)
                Bones.Add(new Bone(boneData, this, boneData.Parent == null ? null : Bones.Items[boneData.Parent.Index]));
            foreach (var slotData in data.Slots)
                Slots.Add(new Slot(slotData, Bones.Items[slotData.BoneData.Index]));
            SetSlotsToSetupPose();
        }

        public Bone FindBone(string boneName) => Bones.Find(b => b.Data.Name == boneName);

        internal Slot FindSlot(string slotName) => Slots.Find(s => s.Data.Name == slotName);

        public int FindSlotIndex(string slotName) => FindSlot(slotName)?.Data.Index ?? -1;

        // A skin missing from the data (no art here) is taken as a blank skin of that name.
        public void SetSkin(string skinName) => SetSkin(Data.FindSkin(skinName) ?? new Skin(skinName));

        // Changes the skin; slots showing nothing take the new skin's setup attachment, as Spine does.
        public void SetSkin(Skin newSkin)
        {
            if (newSkin == Skin)
                return;
            if (newSkin != null && Skin == null)
            {
                foreach (var slot in Slots)
                {
                    var name = slot.Data.AttachmentName;
                    if (name != null)
                    {
                        var attachment = newSkin.GetAttachment(slot.Data.Index, name);
                        if (attachment != null)
                            slot.Attachment = attachment;
                    }
                }
            }
            Skin = newSkin;
        }

        public Attachment GetAttachment(string slotName, string attachmentName)
        {
            int index = Data.FindSlotIndex(slotName);
            return index < 0 ? null : GetAttachment(index, attachmentName);
        }

        public Attachment GetAttachment(int slotIndex, string attachmentName)
        {
            if (attachmentName == null)
                return null;
            return Skin?.GetAttachment(slotIndex, attachmentName) ?? Data.DefaultSkin?.GetAttachment(slotIndex, attachmentName);
        }

        public void SetSlotsToSetupPose()
        {
            foreach (var slot in Slots)
            {
                slot.Attachment = GetAttachment(slot.Data.Index, slot.Data.AttachmentName);
            }
        }

        // World positions are computed when asked for; there is nothing to cache.
        public void UpdateWorldTransform()
        {
        }
    }
}
