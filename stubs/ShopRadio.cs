// Stand-in for the game's shop radio, which the plugin patches and scans for: it plays its music
// source when it starts.
using UnityEngine;

public class ShopRadio : MonoBehaviour
{
    public Music shopMusic = new Music();

    public sealed class Music
    {
        public AudioSource Source;
    }

    public void Start()
    {
        shopMusic.Source.Play();
    }
}
