/*
 * Checks which clips a Conquest skill plays and how the master volume scales them, by pointing the
 * audio device at a fresh temporary folder and reading back every file written there. Played sets
 * volume_master, presses one skill slot on a newly spawned Conquest and runs a single fixed step,
 * then resets WINMM_OUT to empty and volume_master to 100 before collecting the files.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RoR2;
using Stubs;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    public class AudioTests
    {
        // The device stand-in reads WINMM_OUT from the native environment.
        [DllImport("libc", EntryPoint = "setenv")] private static extern int SetNativeEnv(string name, string value, int overwrite);

        /// <summary>
        /// Files are sorted by name so the comparison does not depend on the order the directory
        /// lists them in.
        /// </summary>
        private static byte[][] Played(string volumeMaster, Func<SkillLocator, GenericSkill> slot)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            SetNativeEnv("WINMM_OUT", dir, 1);
            RoR2.Console.instance.FindConVar("volume_master").SetString(volumeMaster);
            Host.Live.Clear();
            slot(Conquest().GetComponent<SkillLocator>()).ExecuteIfReady();
            Host.Step();
            SetNativeEnv("WINMM_OUT", "", 1);
            RoR2.Console.instance.FindConVar("volume_master").SetString("100");
            return Directory.GetFiles(dir).OrderBy(f => f).Select(File.ReadAllBytes).ToArray();
        }

        [Fact]
        public void SkillVoiceAndEffectClipsPlayScaledByVolumeAndOnly16BitPcmLoads()
        {
            Assert.Equal(new[] { Wav(16, Voice), Wav(16, Effect) }, Played("100", s => s.special));
            // At volume 50 every sample is halved: 1000 becomes 500, -4000 becomes -2000 and 200
            // becomes 100.
            Assert.Equal(new[] { Wav(16, Pcm(500, -1000, 1500, -2000)), Wav(16, Pcm(100, -200)) }, Played("50", s => s.special));
            Assert.Empty(Played("0", s => s.special));
            // vo_charge_0 is 8-bit, so Unstoppable Advance finds no voice clip.
            Assert.Empty(Played("100", s => s.utility));
        }
    }
}
