// Stand-in for Unity's UnityEngine.Renderer, SpriteRenderer, MaterialPropertyBlock, Shader, RenderTexture, GL and Graphics: they keep values and draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        ARGB32 = 5
    }

    public partial class Texture2D
    {
        // Nothing is drawn, so the pixel format and mipmaps only come along.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        // Nothing is drawn, so there are no pixels to read or upload.
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// This stub makes a new texture on each call, whereas Unity reuses released temporaries of
        /// matching size and format from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (active == temp)
                active = null;
        }
    }

    public static partial class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }

    public static partial class Shader
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        // The same name always gets the same id.
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id))
                    Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Properties = new Dictionary<int, object>();

        public void SetFloat(string name, float value) => Properties[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture value) => Properties[Shader.PropertyToID(name)] = value;

        public float GetFloat(string name) => Properties.TryGetValue(Shader.PropertyToID(name), out var v) && v is float f ? f : 0f;
    }

    public partial class Renderer : Component
    {
        readonly Dictionary<int, object> _block = new Dictionary<int, object>();

        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        [SerializeField] int m_SortingOrder;

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        [SerializeField] string m_SortingLayerName = "Default";

        public string sortingLayerName
        {
            get => m_SortingLayerName;
            set => m_SortingLayerName = value;
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>
        /// This stub does not accept a null block, whereas Unity treats null as clearing the
        /// renderer's property block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            foreach (var pair in properties.Properties)
                _block[pair.Key] = pair.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Properties.Clear();
            foreach (var pair in _block)
                dest.Properties[pair.Key] = pair.Value;
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        [SerializeField] Color m_Color = Color.white;

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        [SerializeField] bool m_FlipX;

        public bool flipX
        {
            get => m_FlipX;
            set => m_FlipX = value;
        }

        [SerializeField] Vector2 m_Size;

        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        // The sprite's rectangle in world units, placed by its pivot and the object's transform.
        public override Bounds bounds
        {
            get
            {
                if (sprite == null)
                    return base.bounds;
                var ppu = sprite.pixelsPerUnit;
                var r = sprite.rect;
                // This stub ignores flipX and size when making the box, whereas Unity mirrors the
                // sprite's box for flipX and uses size in sliced and tiled draw modes.
                var min = new Vector3(-sprite.pivot.x / ppu, -sprite.pivot.y / ppu, 0);
                var max = min + new Vector3(r.width / ppu, r.height / ppu, 0);
                var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(max));
                return b;
            }
        }
    }
}
