// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas: a named set of sprites looked up by name.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    public partial class SpriteAtlas : Object
    {
        internal readonly List<Sprite> Sprites = new List<Sprite>();

        public int spriteCount => Sprites.Count;

        public Sprite GetSprite(string name) => Sprites.Find(s => s != null && s.name == name);

        public int GetSprites(Sprite[] sprites)
        {
            int n = System.Math.Min(sprites.Length, Sprites.Count);
            for (int i = 0; i < n; i++)
                sprites[i] = Sprites[i];
            return n;
        }
    }
}
