// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas: a named set of sprites looked up by name; the art is blank.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public partial class SpriteAtlas : Object
    {
        // The names of the sprites packed in the atlas (its data); each is a blank sprite.
        [SerializeField] List<string> packedSprites = new List<string>();
        List<Sprite> _sprites;

        internal List<Sprite> Sprites => _sprites ??= packedSprites.ConvertAll(Blank);

        public int spriteCount => Sprites.Count;

        static Sprite Blank(string name)
        {
            var sprite = Sprite.Create(new Texture2D(1, 1) { name = name }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        // A sprite asked by name that the data doesn't list is a blank one of that name, packed from then on.
        public Sprite GetSprite(string name)
        {
            var sprite = Sprites.Find(s => s != null && s.name == name);
            if (sprite == null)
                Sprites.Add(sprite = Blank(name));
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
