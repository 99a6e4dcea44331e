// The host's part: loads the plug-in as BepInEx does, spawns the survivor and a few enemies,
// presses the skills named on the command line, runs the loop and prints what happened.
using System;
using System.Linq;
using ConquestMod;
using R2API;
using RoR2;
using Stubs;
using Console = System.Console;
using UnityEngine;

// Checks the words, registers the plug-in by adding it to a new object, then spawns its first
// registered survivor at the origin facing +z and three lemurians facing back at it, 2.5, about
// 4.27 and 12 units away. Each word presses one skill or waits, and then a line prints each
// enemy's health and the survivor's buffs and stats.
string[] words = { "primary", "secondary", "utility", "special", "wait" };
// No words at all, or any word outside the list, prints the usage line and exits with code 1.
if (args.Length == 0 || args.Any(a => !words.Contains(a)))
{
    Console.WriteLine("usage: dotnet run --project example -- (primary|secondary|utility|special|wait)...");
    return 1;
}
new GameObject("BepInEx").AddComponent<ConquestPlugin>();
CharacterBody conquest = Host.Spawn(ContentAddition.Survivors[0].bodyPrefab, Vector3.zero, Vector3.forward, TeamIndex.Player);
GameObject monster = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
CharacterBody[] enemies = new[] { new Vector3(0f, 0f, 2.5f), new Vector3(1.5f, 0f, 4f), new Vector3(-1f, 0f, 12f) }
    .Select(p => Host.Spawn(monster, p, -Vector3.forward, TeamIndex.Monster)).ToArray();
// First throws if no registered buff has that name.
BuffDef Buff(string name) => ContentAddition.BuffDefs.First(b => b.name == name);
SkillLocator skills = conquest.GetComponent<SkillLocator>();
foreach (string word in args)
{
    GenericSkill skill = word switch { "primary" => skills.primary, "secondary" => skills.secondary, "utility" => skills.utility, "special" => skills.special, _ => null };
    // The result of ExecuteIfReady is ignored, so a skill that is still cooling down just prints
    // an unchanged line. For "wait" the switch gives null, which counts as false here.
    if (skill) { skill.ExecuteIfReady(); Host.RunToMain(conquest); }
    else Host.Run(1f);
    Console.WriteLine($"{word,-9} enemies {string.Join(" ", enemies.Select(e => e.healthComponent.health.ToString("0.#")))}"
        + $" | bloodlust {conquest.GetBuffCount(Buff("ConquestBloodlust"))} no mercy {conquest.HasBuff(Buff("ConquestNoMercy"))}"
        + $" advance {conquest.HasBuff(Buff("ConquestAdvance"))} | attack speed {conquest.attackSpeed:0.##} damage {conquest.damage:0.##} armor {conquest.armor:0.##}");
}
return 0;
