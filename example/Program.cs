// An example host: it makes the game's side, loads the plugin as the mod loader does, runs about a
// second of frames, and prints every source before and after the game quits.
using System;
using System.Linq;
using TakeItInsideMusic;
using UnityEngine;

var radioObject = new GameObject("Shop Radio");
var radio = radioObject.AddComponent<ShopRadio>();
radio.shopMusic.Source = radioObject.AddComponent<AudioSource>();
radio.shopMusic.Source.clip = new AudioClip { name = "radio track" };
foreach (string clip in args)
{
    var source = new GameObject(clip).AddComponent<AudioSource>();
    source.clip = new AudioClip { name = clip };
    source.Play();
}

var plugin = new GameObject("Plugin").AddComponent<Plugin>();
for (int frame = 0; frame < 60; frame++)
    Engine.Step();
AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
Print("While the game runs:");
UnityEngine.Object.Destroy(plugin.gameObject);
Print("After the game quits:");

void Print(string heading)
{
    Console.WriteLine(heading);
    ShopGainFilter[] filters = UnityEngine.Object.FindObjectsOfType<ShopGainFilter>();
    foreach (AudioSource source in sources)
    {
        ShopGainFilter filter = filters.FirstOrDefault(f => f.gameObject == source.gameObject);
        Console.WriteLine($"  {source.name}: clip {source.clip?.name}, loop {source.loop}, volume {source.volume:0.##}" +
            (filter == null ? "" : $", gain {filter.Gain:0.##}") + (source.isPlaying ? ", playing" : ", stopped"));
    }
}
