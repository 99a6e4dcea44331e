/*
 * Loads the plug-in once in a static constructor that first writes three clips into the audio
 * folder beside the test binaries and captures what the load prints into Log. The helpers look up
 * buffs by name, spawn Conquest and 1000-health Lemurian enemies, deal damage through
 * HealthComponent.TakeDamage, and build the PCM samples and WAV bytes that the audio tests
 * compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ConquestMod;
using R2API;
using RoR2;
using Stubs;
using UnityEngine;
using Xunit;

// The host's world is one static stand-in: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The plug-in, loaded once as BepInEx loads it, with clips in its audio folder.
    public static class Plugin
    {
        /// <summary>
        /// Halving every sample of these gives the bytes expected at volume 50.
        /// </summary>
        public static readonly byte[] Voice = Pcm(1000, -2000, 3000, -4000), Effect = Pcm(200, -400);
        public static readonly string Log;

        static Plugin()
        {
            string audio = Path.Combine(AppContext.BaseDirectory, "audio");
            Directory.CreateDirectory(audio);
            File.WriteAllBytes(Path.Combine(audio, "vo_roar_0.wav"), Wav(16, Voice));
            File.WriteAllBytes(Path.Combine(audio, "sfx_roar_0.wav"), Wav(16, Effect));
            File.WriteAllBytes(Path.Combine(audio, "vo_charge_0.wav"), Wav(8, new byte[] { 1, 2, 3, 4 }));
            TextWriter console = System.Console.Out;
            StringWriter log = new StringWriter();
            // Console output is redirected only while the plug-in component is added, so Log holds
            // what loading printed and nothing from later.
            System.Console.SetOut(log);
            new GameObject("BepInEx").AddComponent<ConquestPlugin>();
            System.Console.SetOut(console);
            Log = log.ToString();
        }

        public static BuffDef Buff(string name) => ContentAddition.BuffDefs.First(b => b.name == name);

        public static CharacterBody Conquest(Vector3 position = default) =>
            Host.Spawn(ContentAddition.Survivors[0].bodyPrefab, position, Vector3.forward, TeamIndex.Player);

        public static CharacterBody Enemy(Vector3 position, float mass = 100f)
        {
            // Stats are recalculated after baseMaxHealth is set so the new maximum is in place
            // before health is filled to 1000.
            CharacterBody enemy = Host.Spawn(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody"), position, -Vector3.forward, TeamIndex.Monster);
            enemy.baseMaxHealth = 1000f;
            enemy.RecalculateStats();
            enemy.healthComponent.health = 1000f;
            enemy.GetComponent<CharacterMotor>().mass = mass;
            return enemy;
        }

        public static void Hit(CharacterBody victim, CharacterBody attacker, float damage, Vector3 force = default) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, force = force });

        public static byte[] Pcm(params short[] samples) => MemoryMarshal.AsBytes(samples.AsSpan()).ToArray();

        // A mono 22050 Hz PCM WAV, laid out as the wave-out stand-in saves one.
        public static byte[] Wav(short bits, byte[] data)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            // The RIFF size 36 + data length counts the file after its first 8 bytes; the format
            // chunk is 16 bytes with PCM tag 1 and one channel.
            w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16);
            // Byte rate and block align follow the sample width: 16 bits gives 44100 bytes per
            // second and 2 per block, 8 bits gives 22050 and 1.
            w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(22050 * bits / 8); w.Write((short)(bits / 8)); w.Write(bits);
            w.Write("data"u8); w.Write(data.Length); w.Write(data);
            return m.ToArray();
        }
    }
}
