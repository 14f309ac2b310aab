// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas: a named set of sprites looked up by name.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public partial class SpriteAtlas : Object
    {
        internal readonly List<Sprite> Sprites = new List<Sprite>();

        public int spriteCount => Sprites.Count;

        // The atlas's art is blank: a sprite asked by name is a blank one of that name, packed from then on.
        public Sprite GetSprite(string name)
        {
            var sprite = Sprites.Find(s => s != null && s.name == name);
            if (sprite == null)
            {
                sprite = Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                sprite.name = name;
                Sprites.Add(sprite);
            }
            return sprite;
        }

        public int GetSprites(Sprite[] sprites)
        {
            int n = System.Math.Min(sprites.Length, Sprites.Count);
            for (int i = 0; i < n; i++)
                sprites[i] = Sprites[i];
            return n;
        }
    }
}
