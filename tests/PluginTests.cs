using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The engine's stand-in and the plugin hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TakeItInsideMusic.Tests
{
    /// <summary>
    /// Runs the plugin as the mod loader and the engine do: AddComponent, then frame steps.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Matches the relative path the stub's BaseUnityPlugin builds from the plugin GUID, so a
        /// file written here is the one the plugin reads.
        /// </summary>
        static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Id + ".cfg");
        static readonly string SongPath =
            Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "TakeItInside.ogg");
        readonly StringWriter log = new StringWriter();
        readonly List<GameObject> made = new List<GameObject>();
        Plugin plugin;

        public PluginTests()
        {
            // The stub logger writes to the console, so every log line the plugin makes during
            // this test lands in log.
            Console.SetOut(log);
        }

        public void Dispose()
        {
            // This includes the plugin's own object, because Load creates it through Make, so no
            // plugin or source outlives its test.
            foreach (GameObject gameObject in made)
                UnityEngine.Object.Destroy(gameObject);
        }

        GameObject Make(string name)
        {
            var gameObject = new GameObject(name);
            made.Add(gameObject);
            return gameObject;
        }

        /// <summary>
        /// Starts each plugin from a config file that holds only the given settings.
        /// </summary>
        void Load(string settings = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The file is rewritten each time, so a setting one test left behind can't leak into
            // the next; keys not given take their defaults.
            File.WriteAllText(ConfigPath, "[Music]\n" + settings);
            // AddComponent runs the plugin's Awake at once, as the mod loader would.
            plugin = Make("Plugin").AddComponent<Plugin>();
            Frames();
        }

        /// <summary>
        /// Ten frames take longer than the plugin's scan interval.
        /// </summary>
        static void Frames(int count = 10)
        {
            for (int i = 0; i < count; i++)
                Engine.Step();
        }

        /// <summary>
        /// Bind returns the entry the plugin already bound for this key, so the default passed here
        /// is ignored and the assignment changes the plugin's live setting.
        /// </summary>
        void Set<T>(string key, T value) => plugin.Config.Bind("Music", key, value, "").Value = value;

        AudioSource Playing(string clip, float volume = 1f)
        {
            AudioSource source = Make(clip).AddComponent<AudioSource>();
            source.clip = new AudioClip { name = clip };
            source.volume = volume;
            source.Play();
            return source;
        }

        ShopRadio Radio()
        {
            GameObject gameObject = Make("Radio");
            ShopRadio radio = gameObject.AddComponent<ShopRadio>();
            // The radio's source is wired up before Load, so the plugin finds the radio already
            // present.
            radio.shopMusic.Source = gameObject.AddComponent<AudioSource>();
            radio.shopMusic.Source.clip = new AudioClip { name = "radio track" };
            return radio;
        }

        /// <summary>
        /// The plugin's song counts only when it is playing and looping, so a swapped clip that was
        /// left stopped or one-shot fails the check.
        /// </summary>
        static bool PlaysSong(AudioSource source) =>
            source.isPlaying && source.loop && source.clip.name == "TakeItInside_Custom";

        [Fact]
        public void LoadBindsTheSettingsPatchesTheRadioAndLoadsTheSong()
        {
            // Only the volume is given, yet the rewritten file must list all four settings: 40
            // kept from the file and the rest at their defaults, showing that Bind saves after
            // each binding.
            Load("Custom Music Volume = 40\n");
            string settings = File.ReadAllText(ConfigPath);
            foreach (string line in new[] { "Shop Music = True", "Main Menu Music = False",
                "Custom Music Volume = 40", "Shop Volume Boost = 100" })
                Assert.Contains(line, settings);
            Assert.Contains("Patched ShopRadio.Start.", log.ToString());
            Assert.Contains("Song loaded: 1.5 seconds.", log.ToString());
        }

        [Fact]
        public void AMissingOrUndecodableSongReplacesNothing()
        {
            AudioSource shop = Playing("shop music");
            // The song is moved aside rather than deleted; the finally block moves it back with
            // overwrite on, which also replaces the "not a song" file written below.
            File.Move(SongPath, SongPath + ".kept");
            try
            {
                Load();
                Assert.Contains("Song missing: " + SongPath, log.ToString());
                // The first plugin is removed before the second Load so that only one plugin runs
                // while the undecodable file is tried.
                UnityEngine.Object.Destroy(plugin.gameObject);
                File.WriteAllText(SongPath, "not a song");
                Load();
                Assert.Contains("Song load failed: ", log.ToString());
                Assert.Equal("shop music", shop.clip.name);
            }
            finally
            {
                File.Move(SongPath + ".kept", SongPath, true);
            }
        }

        [Fact]
        public void ShopMusicPlaysTheSongOnTheRadioAndOnShopClips()
        {
            ShopRadio radio = Radio();
            // The surrounding spaces and mixed case, and the number after "Shop Radio", show that
            // matching tolerates both, while "birds" must be left alone.
            AudioSource named = Playing("  SHOP Music "), numbered = Playing("Shop Radio 2"),
                birds = Playing("birds");
            Load();
            Assert.True(PlaysSong(radio.shopMusic.Source));
            Assert.True(PlaysSong(named));
            Assert.Equal("birds", birds.clip.name);
            // Looping is forced again when the game clears it.
            numbered.loop = false;
            Frames(1);
            Assert.True(PlaysSong(numbered));
        }

        [Fact]
        public void MainMenuMusicIsReplacedOnlyWhileTurnedOn()
        {
            // Main Menu Music defaults to False, so both menu clips must survive the first Load
            // untouched.
            AudioSource menu = Playing("msc main menu"), halloween = Playing("Main Theme Halloween");
            Load();
            Assert.Equal("msc main menu", menu.clip.name);
            Set("Main Menu Music", true);
            // Ten frames are needed because the change is picked up only on the plugin's next
            // scan.
            Frames();
            Assert.True(PlaysSong(menu));
            Assert.True(PlaysSong(halloween));
        }

        [Fact]
        public void VolumeScalesTheSourceAndTheShopBoostGoesToAPeakLimitingFilter()
        {
            AudioSource shop = Playing("shop music", 0.8f), menu = Playing("msc main menu", 0.8f);
            // 300 is clamped to 200, so the shop gain is 0.8 x 0.5 x 2 and needs no filter.
            Load("Main Menu Music = true\nCustom Music Volume = 50\nShop Volume Boost = 300\n");
            Assert.Equal(0.8f, shop.volume, 3);
            // Menu music is scaled by the custom volume alone: 0.8 x 0.5 = 0.4.
            Assert.Equal(0.4f, menu.volume, 3);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ShopGainFilter>());
            // A volume that the game sets becomes the new base.
            menu.volume = 0.6f;
            Frames(1);
            // The base is now 0.6, so 0.6 x 0.5 = 0.3.
            Assert.Equal(0.3f, menu.volume, 3);

            Set("Custom Music Volume", 100);
            Frames(1);
            // At volume 100 the shop gain is 0.8 x 1 x 2 = 1.6, which a source volume can't exceed
            // 1 to give, so the source sits at 1 and the filter carries the 1.6.
            ShopGainFilter filter = UnityEngine.Object.FindObjectsOfType<ShopGainFilter>().Single();
            Assert.Same(shop.gameObject, filter.gameObject);
            Assert.Equal(1f, shop.volume);
            Assert.Equal(1.6f, filter.Gain, 3);
            // The engine's audio thread hands the filter each buffer: the loud frame is limited to
            // 0.98 and the quiet one after it stays limited while the envelope recovers.
            float[] data = { 0.7f, -0.1f, 0.2f, 0.3f };
            MethodInfo read = typeof(ShopGainFilter).GetMethod("OnAudioFilterRead",
                BindingFlags.Instance | BindingFlags.NonPublic);
            read.Invoke(filter, new object[] { data, 2 });
            // Scaled by 1.6, the first sample is 1.12; the limiter brings it to 0.98, a factor of
            // 0.875. The same factor gives -0.16 to -0.14, 0.32 to 0.28 and 0.48 to 0.42.
            Assert.Equal(new[] { 0.98f, -0.14f, 0.28f, 0.42f }, data.Select(x => (float)Math.Round(x, 3)));

            Set("Shop Volume Boost", 100);
            Frames(1);
            data = new[] { 0.7f, 0.3f };
            read.Invoke(filter, new object[] { data, 2 });
            // A boost of 100 leaves a gain of 1, so the filter must pass the buffer through
            // unchanged, with no limiting.
            Assert.Equal(new[] { 0.7f, 0.3f }, data);
        }

        [Fact]
        public void TurningShopMusicOffPutsTheOriginalBackAndResumesIt()
        {
            AudioSource shop = Playing("shop music", 0.5f);
            Load();
            Assert.True(PlaysSong(shop));
            Set("Shop Music", false);
            Frames(1);
            Assert.Equal("shop music", shop.clip.name);
            // The original source never looped (Playing leaves loop at its default), so restoring
            // means clearing the loop forced on it.
            Assert.False(shop.loop);
            Assert.Equal(0.5f, shop.volume);
            Assert.True(shop.isPlaying);
        }

        [Fact]
        public void AClipTheGameChangesIsSwappedAgainOnlyWhenItIsShopMusic()
        {
            AudioSource shop = Playing("shop music");
            Load();
            shop.clip = new AudioClip { name = "Shop Radio 3" };
            shop.Play();
            Frames(1);
            // A new clip name that matches shop music is swapped again within one frame.
            Assert.True(PlaysSong(shop));
            shop.clip = new AudioClip { name = "birds" };
            shop.Play();
            Frames();
            // The full ten frames give the plugin every chance to swap "birds", so the check shows
            // it never does.
            Assert.Equal("birds", shop.clip.name);
        }

        [Fact]
        public void UnloadingPutsEverySourceBackRemovesThePatchAndFreesTheSong()
        {
            ShopRadio radio = Radio();
            AudioSource shop = Playing("shop music");
            Load();
            AudioClip song = shop.clip;
            UnityEngine.Object.Destroy(plugin.gameObject);
            Assert.Equal("radio track", radio.shopMusic.Source.clip.name);
            Assert.Equal("shop music", shop.clip.name);
            // Unity's equality operator reports a destroyed object as null, so this checks that
            // the song clip was destroyed.
            Assert.True(song == null);
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ShopRadio), "Start"));
            // A null result means nothing patches Start at all; otherwise the plugin's id must be
            // gone from the owners.
            Assert.False(patches != null && patches.Owners.Contains(Plugin.Id));
        }
    }
}
