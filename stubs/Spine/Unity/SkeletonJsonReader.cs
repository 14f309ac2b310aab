// Stand-in for the part of Spine's runtime that reads a skeleton data file (Spine's JSON export): bones, slots, skins with their attachments, events, and each animation's name, length and events.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Spine.Unity
{
    internal static class SkeletonJsonReader
    {
        sealed class OtherAttachment : Attachment
        {
            public OtherAttachment(string name) : base(name)
            {
            }
        }

        static float F(JToken t, string name, float fallback = 0f) => t[name] != null ? t[name].Value<float>() : fallback;

        public static SkeletonData Read(string json, string name)
        {
            var root = JObject.Parse(json);
            var data = new SkeletonData { Name = name, Hash = (string)root["skeleton"]?["hash"] ?? "" };

            foreach (var b in root["bones"] ?? new JArray())
            {
                var parentName = (string)b["parent"];
                var parent = parentName == null ? null : data.FindBone(parentName) ?? throw new FormatException("Parent bone not found: " + parentName);
                data.Bones.Add(new BoneData(data.Bones.Count, (string)b["name"], parent)
                {
                    X = F(b, "x"),
                    Y = F(b, "y"),
                    Rotation = F(b, "rotation"),
                    ScaleX = F(b, "scaleX", 1f),
                    ScaleY = F(b, "scaleY", 1f)
                });
            }

            foreach (var s in root["slots"] ?? new JArray())
            {
                var boneName = (string)s["bone"];
                var bone = data.FindBone(boneName) ?? throw new FormatException("Slot bone not found: " + boneName);
                data.Slots.Add(new SlotData(data.Slots.Count, (string)s["name"], bone) { AttachmentName = (string)s["attachment"] });
            }

            // Skins are an array of {name, attachments} (Spine 3.8 on) or an object of name -> attachments (earlier).
            var skins = root["skins"];
            if (skins is JArray skinArray)
                foreach (var s in skinArray)
                    AddSkin(data, (string)s["name"], s["attachments"] as JObject, s["bones"] as JArray);
            else if (skins is JObject skinObject)
                foreach (var p in skinObject.Properties())
                    AddSkin(data, p.Name, p.Value as JObject, null);

            if (root["events"] is JObject events)
                foreach (var p in events.Properties())
                    data.Events.Add(new EventData(p.Name)
                    {
                        Int = (int?)p.Value["int"] ?? 0,
                        Float = F(p.Value, "float"),
                        String = (string)p.Value["string"] ?? ""
                    });

            if (root["animations"] is JObject animations)
            {
                foreach (var p in animations.Properties())
                {
                    // The length of an animation is the time of its last key, in any timeline.
                    float duration = ((p.Value as JContainer)?.Descendants() ?? Enumerable.Empty<JToken>()).OfType<JProperty>()
                        .Where(k => k.Name == "time" && (k.Value.Type == JTokenType.Float || k.Value.Type == JTokenType.Integer))
                        .Select(k => k.Value.Value<float>())
                        .DefaultIfEmpty(0f)
                        .Max();
                    // Only the name, length and events are kept: no timelines are read, whereas
                    // Spine's reader builds one for each keyed bone, slot and attachment property.
                    var animation = new Animation(p.Name, duration);
                    foreach (var e in p.Value["events"] as JArray ?? new JArray())
                    {
                        var eventData = data.FindEvent((string)e["name"]);
                        // An event key that names no defined event is skipped here; Spine's reader
                        // throws for it.
                        if (eventData == null)
                            continue;
                        animation.Events.Add(new Event(F(e, "time"), eventData)
                        {
                            Int = (int?)e["int"] ?? eventData.Int,
                            Float = F(e, "float", eventData.Float),
                            String = (string)e["string"] ?? eventData.String
                        });
                    }
                    data.Animations.Add(animation);
                }
            }
            return data;
        }

        static void AddSkin(SkeletonData data, string name, JObject attachments, JArray bones)
        {
            var skin = new Skin(name);
            foreach (var b in bones ?? new JArray())
            {
                var bone = data.FindBone((string)b);
                // A skin bone that is not found is skipped here, whereas Spine's reader throws.
                if (bone != null)
                    skin.Bones.Add(bone);
            }
            foreach (var slot in attachments?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                int slotIndex = data.FindSlotIndex(slot.Name);
                if (slotIndex < 0)
                    throw new FormatException("Skin slot not found: " + slot.Name);
                foreach (var a in ((JObject)slot.Value).Properties())
                {
                    var attachmentName = (string)a.Value["name"] ?? a.Name;
                    // Only point attachments keep their values; every other type becomes a bare
                    // attachment with just a name, whereas Spine builds region, mesh, bounding-box
                    // and other kinds.
                    Attachment attachment = ((string)a.Value["type"] ?? "region") == "point"
                        ? new PointAttachment(attachmentName) { X = F(a.Value, "x"), Y = F(a.Value, "y"), Rotation = F(a.Value, "rotation") }
                        : new OtherAttachment(attachmentName);
                    skin.SetAttachment(slotIndex, a.Name, attachment);
                }
            }
            data.Skins.Add(skin);
            if (name == "default")
                data.DefaultSkin = skin;
        }
    }
}
