// A stand-in for the Unity engine: Sprite, the type of Image.sprite (the game only assigns null).
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
        public Rect rect { get; internal set; }
        public float pixelsPerUnit { get; internal set; } = 100f;
    }
}
