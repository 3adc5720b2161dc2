/*
 * Plays interface sounds and sets the system volume. Play maps a sound type and the current
 * language to a WAV file name, and PlayCachedSound loads each file once into a SoundPlayer kept
 * per full path for later calls. SetVolume drives the volume through simulated media keys from
 * VolumeController on a background task, pressing volume-down 100 times and then volume-up a count
 * derived from the requested level.
 */
using MethodDecorator.Fody.Interfaces;
using SelfUI.Enums;
using SelfUI.Handlers;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using SelfUI.ViewModel;
using System.Media;
using System.Collections.Generic;
using System;

namespace SelfUI.Utilities
{
    /// <summary>
    /// Sends the Windows volume-up and volume-down virtual-key codes through keybd_event; each call
    /// sends one key-down event with no scan code or extra data.
    /// </summary>
    public class VolumeController
    {
        private const byte VK_VOLUME_UP = 0xAF;
        private const byte VK_VOLUME_DOWN = 0xAE;

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);
        public void Up()
        {
            keybd_event(VK_VOLUME_UP, 0, 0, 0);
        }

        public void Down()
        {
            keybd_event(VK_VOLUME_DOWN, 0, 0, 0);
        }
    }

    public static class Player
    {
        private static readonly string BaseSoundPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "Sounds");
        private static readonly Dictionary<string, SoundPlayer> _soundCache = new Dictionary<string, SoundPlayer>();
        private static readonly object _cacheLock = new object();

        [LogAspect]
        public static void Play(SOUND_TYPES type)
        {
            string lang = LanguageViewModel.Instance.CurrentLanguage;
            // Any language other than "TR", compared case-insensitively, and a null language
            // select the English files; e.g. "tr" gives "barcode_tr.wav" while "de" gives
            // "barcode_en.wav".
            string suffix = (lang != null && lang.ToUpperInvariant() == "TR") ? "tr" : "en";
            string fileName = string.Empty;

            switch (type)
            {
                // CLICK and SHUTTER use one file for every language; a type not listed leaves
                // fileName empty so nothing plays.
                case SOUND_TYPES.CLICK:
                    fileName = "click.wav";
                    break;
                case SOUND_TYPES.BARCODE:
                    fileName = $"barcode_{suffix}.wav";
                    break;
                case SOUND_TYPES.CASH:
                    fileName = $"cash_{suffix}.wav";
                    break;
                case SOUND_TYPES.POS:
                    fileName = $"pos_{suffix}.wav";
                    break;
                case SOUND_TYPES.CAMERA:
                    fileName = $"camera_{suffix}.wav";
                    break;
                case SOUND_TYPES.PRINT:
                    fileName = $"print_{suffix}.wav";
                    break;
                case SOUND_TYPES.QR:
                    fileName = $"qr_{suffix}.wav";
                    break;
                case SOUND_TYPES.SHUTTER:
                    fileName = "shutter.wav";
                    break;
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                PlayCachedSound(fileName);
            }
        }

        private static void PlayCachedSound(string fileName)
        {
            // Existence is checked before the cache on every call, so a file removed after its
            // first load is logged and not played, even though its player is cached.
            string fullPath = Path.Combine(BaseSoundPath, fileName);

            if (!File.Exists(fullPath))
            {
                LogHandler.Log($"Sound file not found: {fullPath}", false);
                return;
            }

            SoundPlayer player;
            // The lock makes concurrent first calls for one path create and load a single player;
            // Load reads the file while the lock is held, and playback starts after it is
            // released.
            lock (_cacheLock)
            {
                if (!_soundCache.TryGetValue(fullPath, out player))
                {
                    player = new SoundPlayer(fullPath);
                    player.Load();
                    _soundCache[fullPath] = player;
                }
            }

            // SoundPlayer.Play returns at once and plays the sound on another thread.
            player.Play();
        }

        [LogAspect]
        public static void SetVolume(int vol)
        {
            // Returns immediately; the key presses run on a thread-pool task with 5 ms pauses, and
            // any exception is logged rather than thrown to the caller.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    VolumeController volumecontroller = new VolumeController();
                    // The 100 down presses come first so the upward count starts from a low level
                    // instead of the current one.
                    for (int i = 0; i < 100; i++)
                    {
                        volumecontroller.Down();
                        System.Threading.Thread.Sleep(5);
                    }
                    // Integer math: vol 5 gives 25 up presses, vol 7 gives 35, and zero or
                    // negative vol gives none.
                    int steps = (vol * 10) / 2;
                    for (int i = 0; i < steps; i++)
                    {
                        volumecontroller.Up();
                        System.Threading.Thread.Sleep(5);
                    }
                }
                catch (Exception ex)
                {
                    SelfUI.Handlers.LogHandler.Log($"SetVolume Error: {ex.Message}");
                }
            });
        }
    }
}
