using UnityEngine;

namespace Viltrumite
{
    // The icon art is missing: each icon is a blank placeholder sprite.
    public static class Icons
    {
        public static Sprite Slashes() => Blank();
        public static Sprite Dash() => Blank();
        public static Sprite Fireball() => Blank();
        public static Sprite Shockwave() => Blank();
        private static Sprite Blank() => Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }
}
