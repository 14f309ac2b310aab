// Stand-in for Unity's UnityEngine.ScriptableObject, Sprite, Texture, Texture2D and Material: assets that hold their values; nothing is drawn.
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            SerializedFields.FillDefaults(instance);
            instance.GetType().GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(instance, null);
            instance.GetType().GetMethod("OnEnable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(instance, null);
            return instance;
        }
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        internal Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public Vector2 pivot { get; internal set; }
        public float pixelsPerUnit { get; internal set; } = 100f;

        // Sprites are not trimmed or packed here, so the sprite's area of its texture is its rect.
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => textureRect.position - rect.position;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        // The pivot is given as a fraction of the rect and kept in pixels, as Sprite.pivot reports it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };

        // No mesh is built, so the extrusion and mesh type only come along.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit);
    }

    public partial class Material : Object
    {
        internal Material()
        {
        }

        public Material(Material source)
        {
            if (source != null)
            {
                name = source.name;
                color = source.color;
                foreach (var pair in source.Properties)
                    Properties[pair.Key] = pair.Value;
            }
        }

        internal readonly System.Collections.Generic.Dictionary<int, object> Properties = new System.Collections.Generic.Dictionary<int, object>();

        public Color color { get; set; } = Color.white;

        public void SetInt(string name, int value) => Properties[Shader.PropertyToID(name)] = value;
    }
}
