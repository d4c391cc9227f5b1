// A stand-in for the Unity engine: Sprite, the type of Image.sprite (the game only assigns null).
namespace UnityEngine
{
    public sealed class Sprite : Object { }
}
