using System;
using System.IO;
using System.Media;

namespace dalreNor.Core
{
    /// <summary>
    /// Plays a .wav file without waiting for it. Nothing is played when the file is missing, when
    /// interface_disable_all_sound is set, or when the host has no sound output.
    /// </summary>
    public class Sound
    {
        public static void Play(string wavPath)
        {
            if (Global.Config.ReadBoolValue("interface_disable_all_sound", false)) return;
            if (!File.Exists(wavPath)) return;
            // Mono's player spins for ever on a host with no sound device.
            if (Environment.OSVersion.Platform == PlatformID.Unix && !Directory.Exists("/dev/snd")) return;
            try
            {
                SoundPlayer player = new SoundPlayer(wavPath);
                player.Play();
            }
            catch (Exception ex)
            {
                Global.Config.Log("sound: " + ex.Message);
            }
        }
    }
}
