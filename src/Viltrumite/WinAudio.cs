/*
 * Plays sound clips through the Windows waveOut API, outside the game's own audio engine. Init
 * must run first, because it creates the seven channel slots and fills the group table that Voice
 * and Sfx draw random clips from. Each play stops whatever its channel held and scales a copy of
 * the samples by the game's master and sfx volume. It then opens a device matching that clip's
 * format and hands it a pinned buffer and an unmanaged header. The channel owns both until its
 * next Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Viltrumite
{
    // Plays raw PCM WAVs directly through waveOutWrite. Groups clips
    // by name prefix ("vo_bash_0".."vo_bash_5" -> "vo_bash"), plays random variants.
    internal static class WinAudio
    {
        /// <summary>
        /// Device id that lets Windows pick an output device able to play the format.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF;
        private const int MMSYSERR_NOERROR = 0;
        // voice = channel 0; SFX round-robin 1..6 so they overlap instead of cutting off.
        private const int SfxChannels = 6;

        /// <summary>
        /// Pack 1 matches winmm's byte layout for WAVEFORMATEX; extraSize stays 0 for plain PCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveFormat
        {
            public ushort formatTag, channels;
            public uint sampleRate, avgBytesPerSec;
            public ushort blockAlign, bitsPerSample, extraSize;
        }

        /// <summary>
        /// Mirrors WAVEHDR. Only data and bufferLength are filled in; the other fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct WaveHeader
        {
            public IntPtr data;
            public uint bufferLength, bytesRecorded;
            public IntPtr user;
            public uint flags, loops;
            public IntPtr next, reserved;
        }

        private class Clip { public byte[] pcm; public ushort channels, bits; public uint sampleRate; }
        /// <summary>
        /// One output slot, holding an open device, the header it plays and the pinned sample
        /// buffer. Stop releases all three together.
        /// </summary>
        private class Channel
        {
            public IntPtr device = IntPtr.Zero, header = IntPtr.Zero;
            public GCHandle pin;
            public void Stop()
            {
                uint sz = (uint)Marshal.SizeOf<WaveHeader>();
                if (device != IntPtr.Zero)
                {
                    // Reset halts playback and returns the buffer, so the header can be unprepared
                    // and the device closed before the memory is freed.
                    waveOutReset(device);
                    if (header != IntPtr.Zero) waveOutUnprepareHeader(device, header, sz);
                    waveOutClose(device);
                    device = IntPtr.Zero;
                }
                if (header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header = IntPtr.Zero; }
                if (pin.IsAllocated) pin.Free();
            }
        }

        /// <summary>
        /// Maps a group name to its variants. A file with no number suffix still loses its last
        /// underscore part, so sfx_h_hit.wav joins group sfx_h.
        /// </summary>
        private static readonly Dictionary<string, List<Clip>> groups = new Dictionary<string, List<Clip>>();
        /// <summary>
        /// Init fills this array with empty Channel objects, so it must run before any play.
        /// </summary>
        private static readonly Channel[] channels = new Channel[1 + SfxChannels];
        private static readonly Random rng = new Random();
        private static int nextSfx;

        internal static void Init(string dir)
        {
            for (int i = 0; i < channels.Length; i++) channels[i] = new Channel();
            if (!Directory.Exists(dir)) { Fighter.Log.LogWarning("audio dir missing: " + dir); return; }
            int total = 0;
            // Each file is handled on its own: a null from Parse skips the file silently, while an
            // exception is logged and loading moves on.
            foreach (string file in Directory.GetFiles(dir, "*.wav"))
            {
                try
                {
                    Clip clip = Parse(File.ReadAllBytes(file));
                    if (clip == null) continue;
                    string name = Path.GetFileNameWithoutExtension(file);
                    int us = name.LastIndexOf('_');
                    string group = us >= 0 ? name.Substring(0, us) : name;
                    List<Clip> list; if (!groups.TryGetValue(group, out list)) groups[group] = list = new List<Clip>();
                    list.Add(clip);
                    total++;
                }
                catch (Exception e) { Fighter.Log.LogWarning("wav parse failed " + file + ": " + e.Message); }
            }
            Fighter.Log.LogInfo(string.Format("WinAudio loaded {0} clips in {1} groups", total, groups.Count));
        }

        private static Clip Parse(byte[] b)
        {
            // The RIFF tag is required; chunk scanning then starts after the 12-byte RIFF header.
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
            int p = 12; ushort fmt = 0, ch = 0, bits = 0; uint rate = 0; byte[] data = null;
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                uint size = BitConverter.ToUInt32(b, p + 4);
                int d = p + 8;
                // Reads the format tag, channel count, sample rate and bits per sample from fixed
                // offsets 0, 2, 4 and 14 in the fmt chunk.
                if (id == "fmt ") { fmt = BitConverter.ToUInt16(b, d); ch = BitConverter.ToUInt16(b, d + 2); rate = BitConverter.ToUInt32(b, d + 4); bits = BitConverter.ToUInt16(b, d + 14); }
                else if (id == "data") { int len = (int)Math.Min(size, (uint)(b.Length - d)); data = new byte[len]; Array.Copy(b, d, data, 0, len); }
                // Chunks are padded to an even length, so a 5-byte chunk moves the position
                // forward by 14 bytes.
                p = d + (int)size + (int)(size & 1);
            }
            // Only uncompressed PCM, tag 1, at 16 bits is kept; anything else returns null.
            if (fmt != 1 || bits != 16 || data == null) return null;
            return new Clip { pcm = data, channels = ch, bits = bits, sampleRate = rate };
        }

        internal static void Voice(string group, float gain = 1f) { Play(group, 0, gain); }
        internal static void Sfx(string group, float gain = 1f)
        {
            // Cycles through channels 1 to 6, then back to 1, so a seventh overlapping effect cuts
            // off the first.
            nextSfx = nextSfx % SfxChannels + 1;
            Play(group, nextSfx, gain);
        }

        private static void Play(string group, int chIndex, float gain)
        {
            List<Clip> list;
            // Unknown or empty groups play nothing.
            if (!groups.TryGetValue(group, out list) || list.Count == 0) return;
            Clip c = list[rng.Next(list.Count)];
            float g = Volume() * gain;
            // At near-zero volume the call returns before the channel is stopped, so anything
            // already playing continues.
            if (g <= 0.001f) return;
            Channel ch = channels[chIndex];
            // Stopping first releases the old device, header and pin before they are replaced.
            ch.Stop();
            // scale PCM if attenuating volume
            byte[] pcm;
            // A copy is made even at full volume, so the pinned buffer belongs to this channel
            // rather than the shared clip.
            if (g >= 0.999f) pcm = (byte[])c.pcm.Clone();
            else
            {
                pcm = new byte[c.pcm.Length];
                // Scales each little-endian 16-bit sample. With gain below 1 the result fits back
                // into 16 bits, so 1000 at 0.5 becomes 500. An odd trailing byte stays zero.
                for (int i = 0; i + 1 < c.pcm.Length; i += 2)
                {
                    int v = (int)(BitConverter.ToInt16(c.pcm, i) * g);
                    pcm[i] = (byte)(v & 0xFF);
                    pcm[i + 1] = (byte)((v >> 8) & 0xFF);
                }
            }
            // For 16-bit stereo at 44100 Hz, blockAlign is 4 and avgBytesPerSec is 176400.
            WaveFormat fmt = new WaveFormat
            {
                formatTag = 1, channels = c.channels, sampleRate = c.sampleRate, bitsPerSample = c.bits,
                blockAlign = (ushort)(c.channels * c.bits / 8),
                avgBytesPerSec = c.sampleRate * (uint)(c.channels * c.bits / 8)
            };
            // No callback is registered, and the channel keeps the device until its next Stop. On
            // failure the handle is cleared so Stop will not try to close it.
            if (waveOutOpen(out ch.device, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != MMSYSERR_NOERROR)
            { ch.device = IntPtr.Zero; return; }
            // Pinned so the buffer's address stays valid while the driver reads it.
            ch.pin = GCHandle.Alloc(pcm, GCHandleType.Pinned);
            WaveHeader wh = new WaveHeader { data = ch.pin.AddrOfPinnedObject(), bufferLength = (uint)pcm.Length };
            ch.header = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHeader>());
            Marshal.StructureToPtr(wh, ch.header, false);
            uint sz = (uint)Marshal.SizeOf<WaveHeader>();
            // If either call fails, Stop frees everything allocated so far.
            if (waveOutPrepareHeader(ch.device, ch.header, sz) != MMSYSERR_NOERROR ||
                waveOutWrite(ch.device, ch.header, sz) != MMSYSERR_NOERROR)
                ch.Stop();
        }

        private static float Volume()
        {
            // Both convars are percentages: 80 and 50 give 0.4, and the result is clamped to the
            // range 0 to 1.
            float v = ConVar("volume_master", 100) / 100f * ConVar("volume_sfx", 100) / 100f;
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }
        private static float ConVar(string name, float fallback)
        {
            // Returns the fallback when the console or the convar is missing, when its value does
            // not parse, or when the lookup throws.
            try
            {
                RoR2.ConVar.BaseConVar v = RoR2.Console.instance?.FindConVar(name);
                float f; if (v != null && float.TryParse(v.GetString(), out f)) return f;
            }
            catch { }
            return fallback;
        }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, uint devId, ref WaveFormat fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);
    }
}
