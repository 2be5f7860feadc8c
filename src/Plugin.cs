/*
 * Replaces the game's shop and main-menu music with a bundled OGG track that is loaded
 * asynchronously at startup. Shop radios are collected by a Harmony postfix on ShopRadio.Start and
 * by periodic scans. Once the song has loaded, LateUpdate swaps each qualifying playing
 * AudioSource to the custom clip and records its prior clip, loop flag and volume in a Playback
 * entry so they can be restored. Volume follows config percentages, and shop gain above 1 is
 * handed to a ShopGainFilter that limits peaks on the audio thread. If an update throws, every
 * tracked source is restored and the component disables itself.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace TakeItInsideMusic
{
    [BepInPlugin(Id, "Take It Inside", "1.3.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "solralio.takeitinside";
        /// <summary>
        /// Static so the static Harmony postfix can reach this object's radio list; OnDestroy
        /// clears it only if it still points here.
        /// </summary>
        static Plugin instance;
        ConfigEntry<bool> shopEnabled, menuEnabled;
        ConfigEntry<int> volume;
        ConfigEntry<int> shopVolume;
        AudioClip song;
        Harmony harmony;
        Type radioType;
        float nextScan;
        /// <summary>
        /// ShopRadio components from the patch and from scans; destroyed ones are pruned in
        /// UpdateShopSources.
        /// </summary>
        readonly List<Component> radios = new List<Component>();
        /// <summary>
        /// Each swapped source mapped to its saved state; entries are added only by Apply and
        /// dropped when LateUpdate or Cleanup restores them.
        /// </summary>
        readonly Dictionary<AudioSource, Playback> active = new Dictionary<AudioSource, Playback>();
        /// <summary>
        /// Reused buffer, because entries can't be removed from the dictionary while it is being
        /// enumerated.
        /// </summary>
        readonly List<AudioSource> remove = new List<AudioSource>();
        /// <summary>
        /// Rebuilt every frame; lets a radio source stay tracked after it switches to a clip whose
        /// name isn't a shop name.
        /// </summary>
        readonly HashSet<AudioSource> shopSources = new HashSet<AudioSource>();
        /// <summary>
        /// Original and Loop are written back on restore; BaseVolume is the game's own volume,
        /// LastVolume is what the plugin last wrote, and AppliedVolume stays false until the first
        /// write.
        /// </summary>
        sealed class Playback
        {
            public bool Shop;
            public bool Loop;
            public bool AppliedVolume;
            public AudioClip Original;
            public float BaseVolume;
            public float LastVolume;
            public ShopGainFilter GainFilter;
        }

        void Awake()
        {
            instance = this;
            shopEnabled = Config.Bind("Music", "Shop Music", true,
                "Replace the shop soundtrack. Changes apply to active music.");
            menuEnabled = Config.Bind("Music", "Main Menu Music", false,
                "Replace the main menu and Halloween theme. Changes apply to active music.");
            volume = Config.Bind("Music", "Custom Music Volume", 100,
                new ConfigDescription(
                    "Percentage of the game's music source volume. The game music slider still applies.",
                    new AcceptableValueRange<int>(0, 100)));
            shopVolume = Config.Bind("Music", "Shop Volume Boost", 100,
                new ConfigDescription(
                    "Shop-only multiplier for custom music: 100 = normal, 200 = double gain before peak limiting. The custom music and game volume settings still apply.",
                    new AcceptableValueRange<int>(0, 200)));
            try
            {
                // TypeByName yields null when the type is absent, leaving only the clip-name scan
                // in LateUpdate.
                radioType = AccessTools.TypeByName("ShopRadio");
                if (radioType != null)
                {
                    MethodInfo method = AccessTools.Method(radioType, "Start", Type.EmptyTypes);
                    if (method != null)
                    {
                        harmony = new Harmony(Id);
                        harmony.Patch(method, postfix: new HarmonyMethod(
                            typeof(Plugin), nameof(RadioStarted)));
                        Logger.LogInfo("Patched ShopRadio.Start.");
                    }
                }
                // harmony stays null if either the type or its parameterless Start was not found.
                if (harmony == null)
                    Logger.LogWarning("ShopRadio.Start not found; using audio-source discovery fallback.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Shop patch setup failed; using discovery: " + ex.Message);
            }
            // song stays null until this coroutine finishes, and LateUpdate does nothing until
            // then.
            StartCoroutine(LoadSong());
        }
        /// <summary>
        /// Harmony postfix; __instance is the ShopRadio that just ran Start.
        /// </summary>
        static void RadioStarted(object __instance)
        {
            if (instance == null) return;
            var component = __instance as Component;
            if (component != null && !instance.radios.Contains(component))
                instance.radios.Add(component);
        }

        /// <summary>
        /// Reads a field first, then a property, by name through reflection; returns null for a
        /// null instance or when neither exists, so chained calls such as radio.shopMusic.Source
        /// fall through to null.
        /// </summary>
        static object Member(object instance, string name)
        {
            if (instance == null) return null;
            FieldInfo field = AccessTools.Field(instance.GetType(), name);
            if (field != null) return field.GetValue(instance);
            PropertyInfo property = AccessTools.Property(instance.GetType(), name);
            return property == null ? null : property.GetValue(instance, null);
        }

        static bool IsMenu(AudioClip clip)
        {
            if (clip == null) return false;
            string name = clip.name.Trim();
            return name.Equals("msc main menu", StringComparison.OrdinalIgnoreCase) ||
                   name.Equals("main theme halloween", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any name beginning with "shop radio", such as "Shop Radio 2", counts, compared after
        /// trimming and ignoring case.
        /// </summary>
        static bool IsShop(AudioClip clip)
        {
            if (clip == null) return false;
            string name = clip.name.Trim();
            return name.Equals("shop music", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("shop radio", StringComparison.OrdinalIgnoreCase);
        }

        void DiscoverRadios()
        {
            if (radioType == null) return;
            foreach (UnityEngine.Object found in FindObjectsOfType(radioType))
            {
                Component component = found as Component;
                if (component != null && !radios.Contains(component))
                    radios.Add(component);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt doesn't skip the next radio; inactive radios are kept but
        /// skipped, and a radio whose lookup throws is dropped so it isn't retried every frame.
        /// </summary>
        void UpdateShopSources()
        {
            shopSources.Clear();
            for (int i = radios.Count - 1; i >= 0; i--)
            {
                Component radio = radios[i];
                if (radio == null)
                {
                    radios.RemoveAt(i);
                    continue;
                }
                if (!radio.gameObject.activeInHierarchy)
                    continue;
                try
                {
                    object music = Member(radio, "shopMusic");
                    AudioSource source = Member(music, "Source") as AudioSource;
                    if (source == null)
                        continue;
                    shopSources.Add(source);
                    // Apply returns at once for sources already tracked, so calling it every frame
                    // is cheap.
                    if (shopEnabled.Value && source.clip != null)
                        Apply(source, true);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Shop source discovery failed: " + ex.Message);
                    radios.RemoveAt(i);
                }
            }
        }

        void LateUpdate()
        {
            if (song == null) return;
            try
            {
                // Unscaled time keeps the 0.15 s scan running while the game's time scale is zero.
                bool scan = Time.unscaledTime >= nextScan;
                if (scan)
                {
                    nextScan = Time.unscaledTime + 0.15f;
                    DiscoverRadios();
                }
                UpdateShopSources();

                if (scan)
                {
                    // Catches shop and menu tracks by clip name alone; a shop match is checked
                    // first, so it wins.
                    foreach (AudioSource source in FindObjectsOfType<AudioSource>())
                    {
                        if (source == null || !source.isPlaying)
                            continue;
                        if (shopEnabled.Value && IsShop(source.clip))
                            Apply(source, true);
                        else if (menuEnabled.Value && IsMenu(source.clip))
                            Apply(source, false);
                    }
                }

                remove.Clear();
                foreach (KeyValuePair<AudioSource, Playback> pair in active)
                {
                    AudioSource source = pair.Key;
                    Playback state = pair.Value;
                    if (source == null)
                    {
                        remove.Add(source);
                        continue;
                    }

                    // Turning a config option off restores the original clip and resumes it if it
                    // was playing.
                    bool enabled = state.Shop ? shopEnabled.Value : menuEnabled.Value;
                    if (!enabled)
                    {
                        Restore(source, state, true);
                        remove.Add(source);
                        continue;
                    }

                    // The game assigned a new clip; the filter gain is reset first so the new clip
                    // isn't boosted.
                    if (source.clip != song)
                    {
                        if (state.GainFilter != null)
                            state.GainFilter.Gain = 1.0f;
                        // && binds tighter than ||: a shop entry stays if the clip has a shop
                        // name, or if the source belongs to a known radio and has any clip.
                        bool stillExpected = state.Shop
                            ? IsShop(source.clip) || shopSources.Contains(source) &&
                              source.clip != null
                            : IsMenu(source.clip);
                        if (!stillExpected)
                        {
                            // Restore leaves the game's new clip in place here because it isn't
                            // the song, so only volume and filter are reset.
                            Restore(source, state, false);
                            remove.Add(source);
                            continue;
                        }
                        if (source.isPlaying)
                        {
                            // Swap stores the new clip as Original, so a later restore returns to
                            // the latest game track.
                            Swap(source, state);
                            Logger.LogDebug((state.Shop ? "Shop" : "Menu") +
                                " track change intercepted: " + state.Original.name);
                        }
                    }
                    if (source.clip == song)
                    {
                        // Loop is reapplied every frame for shop sources, in case the game clears
                        // it.
                        if (state.Shop && source.isPlaying)
                            source.loop = true;
                        ApplyVolume(source, state);
                    }
                }
                foreach (AudioSource source in remove)
                    active.Remove(source);
            }
            catch (Exception ex)
            {
                Logger.LogError("Music update disabled after exception: " + ex);
                Cleanup();
                // Disabling the component stops further LateUpdate calls after the restore.
                enabled = false;
            }
        }
        void Apply(AudioSource src, bool shop)
        {
            Playback state;
            if (active.TryGetValue(src, out state)) return;
            if (!src.isPlaying || src.clip == null || src.clip == song) return;
            // BaseVolume is captured before Swap changes anything.
            state = new Playback { Shop = shop, Original = src.clip, Loop = src.loop, BaseVolume = src.volume };
            active.Add(src, state);
            Swap(src, state);
            Logger.LogInfo((shop ? "Shop" : "Main menu") + " replacement active on " +
                src.name + " (" + state.Original.name + ").");
        }

        void Swap(AudioSource src, Playback state)
        {
            if (!src.isPlaying || src.clip == null || src.clip == song) return;
            state.Original = src.clip;
            // Loop can only be lowered to false: Swap sets loop true itself, so a false value here
            // means the game cleared it.
            if (!src.loop)
                state.Loop = false;
            src.Stop();
            src.clip = song;
            src.loop = true;
            ApplyVolume(src, state);
            src.Play();
        }

        /// <summary>
        /// If the game changed the volume since the last write, that value becomes the new base.
        /// Example: base 1, volume 100, boost 200 gives gain 2, the source is clamped to 1, and the
        /// filter supplies the factor of 2; base 0.5, volume 80, boost 200 gives gain 0.8, written
        /// directly with no filter.
        /// </summary>
        void ApplyVolume(AudioSource src, Playback state)
        {
            if (!state.AppliedVolume || !Mathf.Approximately(src.volume, state.LastVolume))
                state.BaseVolume = src.volume;
            float baseVolume = state.BaseVolume * (volume.Value / 100f);
            float gain = Mathf.Max(0f, baseVolume * (state.Shop ? shopVolume.Value / 100f : 1f));
            state.LastVolume = Mathf.Clamp01(gain);
            src.volume = state.LastVolume;
            state.AppliedVolume = true;
            float filterGain = state.Shop ? Mathf.Max(1f, gain) : 1f;
            if (filterGain > 1f && state.GainFilter == null)
                state.GainFilter = src.gameObject.AddComponent<ShopGainFilter>();
            if (state.GainFilter != null)
                state.GainFilter.Gain = filterGain;
        }

        /// <summary>
        /// The filter is removed even when the source is gone; volume is reset only if the game
        /// hasn't changed it, and clip and loop only if the song is still loaded.
        /// </summary>
        void Restore(AudioSource src, Playback state, bool resume)
        {
            if (state.GainFilter != null)
            {
                state.GainFilter.Gain = 1.0f;
                UnityEngine.Object.Destroy(state.GainFilter);
                state.GainFilter = null;
            }
            if (src == null) return;
            if (state.AppliedVolume && Mathf.Approximately(src.volume, state.LastVolume))
                src.volume = state.BaseVolume;
            if (src.clip != song) return;
            bool wasPlaying = src.isPlaying;
            src.Stop();
            src.clip = state.Original;
            src.loop = state.Loop;
            if (resume && wasPlaying && src.clip != null && src.isActiveAndEnabled)
                src.Play();
        }

        /// <summary>
        /// Restores without resuming, then forgets every source.
        /// </summary>
        void Cleanup()
        {
            foreach (KeyValuePair<AudioSource, Playback> pair in active)
                Restore(pair.Key, pair.Value, false);
            active.Clear();
        }

        IEnumerator LoadSong()
        {
            // The song is expected next to the plugin assembly and is requested through a file
            // URI.
            string path = Path.Combine(Path.GetDirectoryName(Info.Location), "TakeItInside.ogg");
            if (!File.Exists(path))
            {
                Logger.LogError("Song missing: " + path);
                yield break;
            }
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Logger.LogError("Song load failed: " + req.error);
                    yield break;
                }
                song = DownloadHandlerAudioClip.GetContent(req);
                if (song == null) { Logger.LogError("Song decoded to null."); yield break; }
                // Renamed only for logs; the code compares the clip by reference.
                song.name = "TakeItInside_Custom";
                Logger.LogInfo("Song loaded: " + song.length.ToString("F1") + " seconds.");
            }
        }

        /// <summary>
        /// Sources are restored before the patch is removed and the clip destroyed, so no source is
        /// left pointing at a destroyed clip.
        /// </summary>
        void OnDestroy()
        {
            Cleanup();
            if (harmony != null) harmony.UnpatchSelf();
            if (song != null) Destroy(song);
            if (instance == this) instance = null;
        }
    }
    /// <summary>
    /// OnAudioFilterRead runs on the audio thread, so Gain is volatile because the main thread
    /// writes it; data holds interleaved frames of channels samples each.
    /// </summary>
    public sealed class ShopGainFilter : MonoBehaviour
    {
        public volatile float Gain = 1.0f;
        float envelope = 1.0f;

        void OnAudioFilterRead(float[] data, int channels)
        {
            float gain = Gain;
            // At gain 1 or below, audio passes untouched and the limiter resets.
            if (gain <= 1.0f || channels <= 0)
            {
                envelope = 1.0f;
                return;
            }

            for (int i = 0; i < data.Length; i += channels)
            {
                // The clamp covers a trailing partial frame.
                int end = Math.Min(i + channels, data.Length);
                float peak = 0f;
                for (int j = i; j < end; j++)
                    peak = Math.Max(peak, Math.Abs(data[j]) * gain);
                // The envelope drops at once to the level that keeps the loudest sample at 0.98,
                // then recovers 0.05% of the gap per frame. Example: gain 2 and sample 0.7 give
                // peak 1.4, target 0.7 and frame gain 1.4, so the output is 0.98; on a quiet next
                // frame the envelope becomes 0.70015.
                float target = peak > 0.98f ? 0.98f / peak : 1.0f;
                envelope = Math.Min(target, envelope + (1.0f - envelope) * 0.0005f);
                float frameGain = gain * envelope;
                for (int j = i; j < end; j++)
                    data[j] *= frameGain;
            }
        }
    }
}
