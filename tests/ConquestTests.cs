/*
 * Drives the registered Conquest survivor through the host's fixed-step loop and checks each skill
 * by the damage, buffs, stats and timings it produces. The constructor clears Host.Live, so each
 * test builds its own world from Plugin's helpers, presses a skill and advances with Step, Run or
 * RunToMain. Expected damage is a multiple of Conquest's base damage of 14 against enemies that
 * start at 1000 health, so a loss of 70 means five times the base.
 */
using System.Linq;
using ConquestMod;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using Stubs;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Tests.Plugin;

namespace Tests
{
    public class ConquestTests
    {
        public ConquestTests() { Host.Live.Clear(); }

        private static SkillLocator Skills(CharacterBody body) => body.GetComponent<SkillLocator>();

        [Fact]
        public void LoadingRegistersTheSurvivorBuffsSkillsStatesAndRage()
        {
            // Log holds the console output captured once while Plugin's static constructor loaded
            // the plug-in, so this checks the load-time message.
            Assert.Contains("Conquest registered (stat fields resolved: True)", Log);
            SurvivorDef survivor = Assert.Single(ContentAddition.Survivors);
            CharacterBody body = survivor.bodyPrefab.GetComponent<CharacterBody>();
            Assert.Equal(new[] { "Conquest", "Viltrumite Conqueror", "..and so he left, looking for a worthy fight.", "..and so he fell, finally outmatched." },
                new[] { survivor.displayNameToken, body.subtitleNameToken, survivor.outroFlavorToken, survivor.mainEndingEscapeFailureFlavorToken }.Select(t => LanguageAPI.Tokens[t]));
            Assert.StartsWith("Conquest is a battle-scarred Viltrumite", LanguageAPI.Tokens[survivor.descriptionToken]);
            // Order: max health 220 (+66 per level), damage 14 (+2.8), armor 30, regen 2.5, move
            // speed 7.5, motor mass 400; later tests lean on the damage of 14, the armor of 30 and
            // the mass of 400.
            Assert.Equal(new[] { 220f, 66f, 14f, 2.8f, 30f, 2.5f, 7.5f, 400f },
                new[] { body.baseMaxHealth, body.levelMaxHealth, body.baseDamage, body.levelDamage, body.baseArmor, body.baseRegen, body.baseMoveSpeed, body.GetComponent<CharacterMotor>().mass });
            Assert.Equal(new Color(0.55f, 0.55f, 0.6f), survivor.primaryColor);
            Assert.Equal(103f, survivor.desiredSortPosition);
            Assert.Contains(ContentAddition.Bodies, b => b == survivor.bodyPrefab);
            // Buffs appear in registration order, which is also how the stub numbers their
            // buffIndex; only Bloodlust stacks.
            Assert.Equal(new[] { ("ConquestBloodlust", true), ("ConquestAdvance", false), ("ConquestNoMercy", false) }, ContentAddition.BuffDefs.Select(b => (b.name, b.canStack)));

            SkillLocator skills = Skills(body);
            Assert.True(skills.passiveSkill.enabled);
            Assert.Equal("Bloodlust", LanguageAPI.Tokens[skills.passiveSkill.skillNameToken]);
            Assert.Equal(new[]
            {
                ("Savage Beatdown", typeof(Beatdown), "Weapon", 0f, InterruptPriority.Any),
                ("Bonebreaker", typeof(Bonebreaker), "Weapon", 6f, InterruptPriority.Skill),
                ("Unstoppable Advance", typeof(Advance1), "Body", 8f, InterruptPriority.Skill),
                ("No Mercy", typeof(Roar), "Weapon", 18f, InterruptPriority.Skill),
            }, new[] { skills.primary, skills.secondary, skills.utility, skills.special }.Select(s => s.skillDef).Select(d =>
                (LanguageAPI.Tokens[d.skillNameToken], d.activationState.stateType, d.activationStateMachineName, d.baseRechargeInterval, d.interruptPriority)));
            Assert.Equal(3, Assert.IsType<SteppedSkillDef>(skills.primary.skillDef).stepCount);
            // The four activation states arrive through AddSkillDef in slot order, then Advance2
            // and Advance3; AddEntityState skips a type already listed, so each appears once.
            Assert.Equal(new[] { typeof(Beatdown), typeof(Bonebreaker), typeof(Advance1), typeof(Roar), typeof(Advance2), typeof(Advance3) }, ContentAddition.States);
            Assert.NotNull(survivor.bodyPrefab.GetComponent<Rage>());
        }

        [Fact]
        public void BloodlustStacksPerThousandDealtUpToFifteenSpeedsAndShieldsConquestOnlyThenDrains()
        {
            CharacterBody conquest = Conquest(), enemy = Enemy(new Vector3(50f, 0f, 0f));
            enemy.healthComponent.health = 1e6f;
            Host.Step();
            BuffDef bloodlust = Buff("ConquestBloodlust");
            // Stacks follow total damage dealt: 2500 gives 2, the next 500 brings the total to
            // 3000 and a third stack, so leftover damage carries over; 30000 more stops at the cap
            // of 15.
            Hit(enemy, conquest, 2500f);
            Assert.Equal(2, conquest.GetBuffCount(bloodlust));
            Hit(enemy, conquest, 500f);
            Assert.Equal(3, conquest.GetBuffCount(bloodlust));
            Hit(enemy, conquest, 30000f);
            Assert.Equal(15, conquest.GetBuffCount(bloodlust));
            Assert.Equal(1.3f, conquest.attackSpeed, 4);
            float before = conquest.healthComponent.health;
            Hit(conquest, enemy, 100f);
            // At 15 stacks attack speed is 1.3 and a 100-damage hit loses 15%, then armor 30
            // scales it by 100/(100+30): 100 × 0.85 × 100/130 ≈ 65.38 comes off health.
            Assert.Equal(100f * 0.85f * 100f / 130f, before - conquest.healthComponent.health, 3);

            // Another body gains no stacks from dealing damage, and stacks given to it do nothing.
            Assert.Equal(0, enemy.GetBuffCount(bloodlust));
            enemy.SetBuffCount(bloodlust.buffIndex, 15);
            Assert.Equal(1f, enemy.attackSpeed);
            before = enemy.healthComponent.health;
            Hit(enemy, conquest, 100f);
            Assert.Equal(100f, before - enemy.healthComponent.health);

            // The 100 dealt to the enemy just above is Conquest's last hit; 7.9 s later all 15
            // stacks remain, and by 9.5 s exactly one is gone.
            Host.Run(7.9f);
            Assert.Equal(15, conquest.GetBuffCount(bloodlust));
            Host.Run(1.6f);
            Assert.Equal(14, conquest.GetBuffCount(bloodlust));
            // A hit mid-drain restarts the full 8s idle wait before the next stack drops.
            Hit(enemy, conquest, 100f);
            // 8.9 s after this fresh hit there are still 14, so the next drop needs more than 8.9
            // s of idling from the hit.
            Host.Run(8.9f);
            Assert.Equal(14, conquest.GetBuffCount(bloodlust));
        }

        [Fact]
        public void SavageBeatdownComboHitsOncePerPressFinisherPunishesLowHealthAndAttackSpeedShortensSwings()
        {
            CharacterBody conquest = Conquest();
            // Enemy's second argument is the motor mass, here 1e9; health stays at the usual 1000.
            HealthComponent enemy = Enemy(new Vector3(0f, 0f, 2f), 1e9f).healthComponent;
            Host.Step();
            (float dealt, float seconds)[] Combo()
            {
                // Conquest is put back at the origin before each combo, so both combos swing from
                // the same spot 2 units from the enemy.
                conquest.transform.position = Vector3.zero;
                return Enumerable.Range(0, 3).Select(_ =>
                {
                    float before = enemy.health;
                    Assert.True(Skills(conquest).primary.ExecuteIfReady());
                    float seconds = Host.RunToMain(conquest);
                    return (before - enemy.health, seconds);
                }).ToArray();
            }
            var normal = Combo();
            // With damage 14 the three steps have coefficients 2, 2.5 and 3.5: 28, 35 and 49.
            Assert.Equal(new[] { 28f, 35f, 49f }, normal.Select(h => h.dealt));

            // Now the enemy starts at 200: after 28 and 35 the finisher meets 137 of 1000 and
            // deals 49 × 1.5 = 73.5, while 15 Bloodlust stacks leave the first two hits unchanged
            // yet shorten every swing.
            enemy.health = 200f;
            conquest.SetBuffCount(Buff("ConquestBloodlust").buffIndex, 15);
            var fast = Combo();
            Assert.Equal(new[] { 28f, 35f, 73.5f }, fast.Select(h => h.dealt));
            Assert.All(normal.Zip(fast), pair => Assert.True(pair.Second.seconds < pair.First.seconds));
        }

        [Fact]
        public void BonebreakerLeapsAtTheCrosshairTargetStunsAndCrushesWithLowHealthBonusButNotOnBossesOrMisses()
        {
            // flying is 4 units up at range 10 on the crosshair line; aside is off that line and
            // must take nothing.
            CharacterBody conquest = Conquest(), flying = Enemy(new Vector3(0f, 4f, 10f)), aside = Enemy(new Vector3(5f, 0f, 5f));
            Host.Step();
            conquest.GetComponent<InputBankTest>().aimDirection = new Vector3(0f, 4f, 10f).normalized;
            Assert.True(Skills(conquest).secondary.ExecuteIfReady());
            Host.RunToMain(conquest);
            // Bonebreaker deals 70 (5 × 14) to the aimed target and ends with Conquest within 4.3
            // units of its position.
            Assert.Equal(930f, flying.healthComponent.health);
            Assert.Equal(1000f, aside.healthComponent.health);
            Assert.True(flying.GetComponent<SetStateOnHurt>().stunDuration > 0f);
            Assert.True(Vector3.Distance(conquest.corePosition, new Vector3(0f, 4f, 10f)) <= 4.3f);

            // Here the aim stays at the spawn's forward, straight at the enemy 8 units ahead; a
            // non-boss at 200 of 1000 health takes 70 × 1.5 = 105, a boss only the plain 70.
            foreach ((bool boss, float dealt) in new[] { (false, 105f), (true, 70f) })
            {
                Host.Live.Clear();
                conquest = Conquest();
                CharacterBody weak = Enemy(new Vector3(0f, 0f, 8f));
                weak.isBoss = boss;
                weak.healthComponent.health = 200f;
                Host.Step();
                Skills(conquest).secondary.ExecuteIfReady();
                Host.RunToMain(conquest);
                Assert.Equal(200f - dealt, weak.healthComponent.health);
            }

            // Nothing near the crosshair: the area in front takes a stunning crush.
            Host.Live.Clear();
            conquest = Conquest();
            CharacterBody front = Enemy(new Vector3(0f, 0f, 1.6f));
            Host.Step();
            // Aiming straight up puts no enemy near the crosshair, so the crush falls on the enemy
            // 1.6 units in front for the same 70 and a stun of exactly 1 s.
            conquest.GetComponent<InputBankTest>().aimDirection = Vector3.up;
            Skills(conquest).secondary.ExecuteIfReady();
            Host.RunToMain(conquest);
            Assert.Equal(930f, front.healthComponent.health);
            Assert.Equal(1f, front.GetComponent<SetStateOnHurt>().stunDuration);
        }

        [Fact]
        public void UnstoppableAdvanceArmorsAgainstKnockbackThenChargesHittingEachEnemyOnceAndThrowingItAside()
        {
            // The enemy sits half a unit to the +x side of the charge line; its 1e9 mass shows the
            // throw still moves a very heavy body.
            CharacterBody conquest = Conquest(), enemy = Enemy(new Vector3(0.5f, 0f, 6f), 1e9f);
            CharacterMotor motor = conquest.GetComponent<CharacterMotor>();
            Host.Step();
            BuffDef advance = Buff("ConquestAdvance");
            Assert.True(Skills(conquest).utility.ExecuteIfReady());
            Host.Step();
            Assert.True(conquest.HasBuff(advance));
            Assert.Equal(80f, conquest.armor);
            // While the buff is up armor is 80 against the base 30, and a 4000 force leaves
            // Conquest's x velocity at 0.
            Hit(conquest, enemy, 0f, new Vector3(4000f, 0f, 0f));
            Assert.Equal(0f, motor.velocity.x);

            // The charge lasts between 1.28 and 1.4 s and hits the enemy only once for 28 (2 ×
            // 14), leaving it moving toward +x and upward.
            Assert.InRange(Host.RunToMain(conquest), 1.28f, 1.4f);
            Assert.Equal(972f, enemy.healthComponent.health);
            Vector3 thrown = enemy.GetComponent<CharacterMotor>().velocity;
            Assert.True(thrown.x > 0f && thrown.y > 0f);

            // 1.8 s more ends the buff; the same 4000 force now adds 4000 / mass 400 = 10 to
            // Conquest's x velocity.
            Host.Run(1.8f);
            Assert.False(conquest.HasBuff(advance));
            Assert.Equal(30f, conquest.armor);
            float x = motor.velocity.x;
            Hit(conquest, enemy, 0f, new Vector3(4000f, 0f, 0f));
            Assert.Equal(x + 10f, motor.velocity.x, 3);
        }

        [Fact]
        public void NoMercyStartsAtTheRoarPeakBoostsAndHealsThenKillsExtendItUpToThreeSecondsBeforeItEnds()
        {
            CharacterBody conquest = Conquest(), enemy = Enemy(new Vector3(50f, 0f, 0f));
            Host.Step();
            BuffDef noMercy = Buff("ConquestNoMercy");
            Assert.True(Skills(conquest).special.ExecuteIfReady());
            // The buff is absent at 0.22 s and present at 0.26 s, so the roar's peak falls between
            // the two.
            Host.Run(0.22f);
            Assert.False(conquest.HasBuff(noMercy));
            Host.Run(0.04f);
            Assert.True(conquest.HasBuff(noMercy));
            // No Mercy raises attack speed to 1.5 and damage to 17.5 (14 × 1.25); dealing 500 then
            // lifts health from 100 to 200.
            Assert.Equal((1.5f, 17.5f), (conquest.attackSpeed, conquest.damage));
            conquest.healthComponent.health = 100f;
            Hit(enemy, conquest, 500f);
            Assert.Equal(200f, conquest.healthComponent.health);

            // Seven fresh 1000-health enemies each take 1e4 and die at once; with the extension
            // capped at three seconds the buff is still up 8.7 s later and gone 0.5 s after that,
            // when damage is back to 14.
            for (int i = 0; i < 7; i++) Hit(Enemy(new Vector3(-50f, 0f, i)), conquest, 1e4f);
            Host.Run(8.7f);
            Assert.True(conquest.HasBuff(noMercy));
            Host.Run(0.5f);
            Assert.False(conquest.HasBuff(noMercy));
            Assert.Equal(14f, conquest.damage);
        }

        [Fact]
        public void RemoteCopiesReadTheBeatdownStepAndBonebreakerTargetThatTheAuthorityWrites()
        {
            // remote is a second Conquest 100 units away with its own enemy 2 units ahead, and its
            // Weapon machine is marked as lacking authority.
            CharacterBody conquest = Conquest(), remote = Conquest(new Vector3(100f, 0f, 0f));
            HealthComponent enemy = Enemy(new Vector3(100f, 0f, 2f), 1e9f).healthComponent;
            EntityStateMachine Weapon(CharacterBody body) => EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            Weapon(remote).hasAuthority = false;
            Host.Step();
            // Two full swings put the authority's combo on step three; the third press gets one
            // step so that state can be serialized.
            for (int i = 0; i < 2; i++) { Skills(conquest).primary.ExecuteIfReady(); Host.RunToMain(conquest); }
            Skills(conquest).primary.ExecuteIfReady();
            Host.Step();
            NetworkWriter writer = new NetworkWriter();
            Weapon(conquest).state.OnSerialize(writer);
            Beatdown swing = new Beatdown();
            // A fresh Beatdown read from those bytes makes the remote swing for 49 (3.5 × 14), the
            // finisher, not a first step's 28.
            swing.OnDeserialize(new NetworkReader(writer.ToArray()));
            Weapon(remote).SetNextState(swing);
            Host.Run(0.5f);
            Assert.Equal(951f, enemy.health);

            Host.Live.Clear();
            conquest = Conquest();
            // This remote stands at x 2 facing +x, away from the enemy at x 0 that the authority
            // aims at along +z.
            remote = Host.Spawn(ContentAddition.Survivors[0].bodyPrefab, new Vector3(2f, 0f, 10f), new Vector3(1f, 0f, 0f), TeamIndex.Player);
            enemy = Enemy(new Vector3(0f, 0f, 10f)).healthComponent;
            Weapon(remote).hasAuthority = false;
            Host.Step();
            Skills(conquest).secondary.ExecuteIfReady();
            Host.Step();
            writer = new NetworkWriter();
            Weapon(conquest).state.OnSerialize(writer);
            // The authority is sent back to its main state after writing, so the loss of 70 (to
            // 930) comes from the remote's Bonebreaker using the serialized target.
            Weapon(conquest).SetNextStateToMain();
            Bonebreaker grab = new Bonebreaker();
            grab.OnDeserialize(new NetworkReader(writer.ToArray()));
            Weapon(remote).SetNextState(grab);
            Host.Run(1.2f);
            Assert.Equal(930f, enemy.health);
        }
    }
}
