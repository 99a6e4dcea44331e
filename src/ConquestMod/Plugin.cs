/*
 * Registers the Conquest survivor through BepInEx and R2API. Awake fills a Fighter with body stats
 * and text, creates three buffs, binds one passive and four skills, attaches a Rage component to
 * the body and installs game hooks. The hooks turn buff counts into stats: RecalculateStats scales
 * attack speed, damage and armor, and TakeDamage cuts incoming damage and knockback. Server damage
 * and death events feed Rage, which owns the Bloodlust and No Mercy buff counts. The buff fields
 * must therefore be set in Awake before any hook or Rage method runs.
 */
using BepInEx;
using Viltrumite;

namespace ConquestMod
{
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInPlugin("local.viltrumite.conquest", "ConquestMod", "0.1.0")]
    public class ConquestPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Created in Awake and read by the hooks, by Rage through their buffIndex, and by the
        /// skill states. They stay null if Awake returns at the Init check.
        /// </summary>
        internal static RoR2.BuffDef Bloodlust, Advance, NoMercy;

        void Awake()
        {
            // Assigned first so that later code logging through Fighter.Log, such as WinAudio, has
            // a logger to write to.
            Fighter.Log = Logger;
            Fighter f = new Fighter
            {
                Name = "Conquest",
                Display = "Conquest",
                Subtitle = "Viltrumite Conqueror",
                Description = "Conquest is a battle-scarred Viltrumite who lives for the fight." +
                              "<color=#CCD3E0>" +
                              "\n\n< ! > Bloodlust builds as you deal damage: keep fighting to stay fast and tough." +
                              "\n\n< ! > Savage Beatdown's third hit strikes an area and punishes weakened enemies." +
                              "\n\n< ! > Bonebreaker crushes for more on enemies below 30% health." +
                              "\n\n< ! > No Mercy grows longer with every kill.</color>",
                Outro = "..and so he left, looking for a worthy fight.",
                Fail = "..and so he fell, finally outmatched.",
                Color = new UnityEngine.Color(0.55f, 0.55f, 0.6f),
                Health = 220f, LevelHealth = 66f, Damage = 14f, LevelDamage = 2.8f,
                Armor = 30f, Regen = 2.5f, Speed = 7.5f, Mass = 400f, HurtRadius = 0.6f, Sort = 103f
            };
            // When Init reports failure, Awake stops here, and no buffs, skills, component or
            // hooks are set up.
            if (!f.Init(System.IO.Path.GetDirectoryName(Info.Location))) return;

            Bloodlust = Fighter.Buff("ConquestBloodlust", new UnityEngine.Color(0.8f, 0.1f, 0.1f), true, false, Icons.Slashes());
            Advance = Fighter.Buff("ConquestAdvance", new UnityEngine.Color(0.7f, 0.7f, 0.8f), false, false, Icons.Dash());
            NoMercy = Fighter.Buff("ConquestNoMercy", new UnityEngine.Color(1f, 0.3f, 0.1f), false, false, Icons.Fireball());

            f.Passive("Bloodlust", "Every <style=cIsDamage>1000 damage</style> dealt grants a stack (max 15): <style=cIsDamage>+2% attack speed</style> and <style=cIsHealing>+1% damage reduction</style> each. After <style=cIsUtility>8s</style> without dealing damage, stacks drain one per second.");
            // The stepped skill passes Beatdown its combo index through SetStep. stepCount below
            // must match the three entries of Beatdown's coefficient and duration tables.
            var beatdown = f.Skill<RoR2.Skills.SteppedSkillDef>("PRIMARY", "Savage Beatdown", "Brutal 3-hit combo for <style=cIsDamage>200%</style>, <style=cIsDamage>250%</style> and <style=cIsDamage>350% damage</style>. The third hit strikes a small area and deals <style=cIsDamage>+50% damage</style> to enemies below 25% health.", typeof(Beatdown), "Weapon", 0f, EntityStates.InterruptPriority.Any, Icons.Slashes());
            beatdown.stepCount = 3;
            // A press within 0.6s continues the combo instead of restarting it at the first step.
            beatdown.stepGraceDuration = 0.6f;
            f.Skill<RoR2.Skills.SkillDef>("SECONDARY", "Bonebreaker", "<style=cIsDamage>Stunning</style>. Leap up to 18m at the enemy in your crosshair (flying ones too), grab it and crush it for <style=cIsDamage>500% damage</style>, or <style=cIsDamage>750%</style> if it is below 30% health. Bosses don't take the bonus.", typeof(Bonebreaker), "Weapon", 6f, EntityStates.InterruptPriority.Skill, Icons.Fireball());
            f.Skill<RoR2.Skills.SkillDef>("UTILITY", "Unstoppable Advance", "Charge forward, shoving enemies aside for <style=cIsDamage>200% damage</style>. Gain <style=cIsHealing>+50 armor</style> and knockback immunity for <style=cIsUtility>3s</style>.", typeof(Advance1), "Body", 8f, EntityStates.InterruptPriority.Skill, Icons.Dash());
            f.Skill<RoR2.Skills.SkillDef>("SPECIAL", "No Mercy", "Roar, then for <style=cIsUtility>6s</style> gain <style=cIsDamage>+50% attack speed</style>, <style=cIsDamage>+25% damage</style> and <style=cIsHealing>20% lifesteal</style>. Kills extend it by <style=cIsUtility>0.5s</style> (up to +3s).", typeof(Roar), "Weapon", 18f, EntityStates.InterruptPriority.Skill, Icons.Shockwave());
            // states used by chained skills are not auto-registered - add them by hand
            bool added;
            R2API.ContentAddition.AddEntityState(typeof(Advance2), out added);
            R2API.ContentAddition.AddEntityState(typeof(Advance3), out added);
            // Added to the body prefab so each spawned Conquest body carries one. The server hooks
            // fetch it with GetComponent and skip the call when it is absent.
            f.Body.AddComponent<Rage>();
            // Installed only after the buffs exist, because the hook bodies read them.
            Hooks();
            Logger.LogInfo("Conquest registered (stat fields resolved: " + Stat.Ok + ")");
        }

        private static void Hooks()
        {
            Fighter f = Fighter.I;
            // The game's own calculation runs first and its results are then scaled, so these
            // bonuses apply on top of item stats. For example, 10 Bloodlust stacks give an attack
            // speed factor of 1.2; with No Mercy this becomes 1.8, and damage is multiplied by
            // 1.25.
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig(self);
                if (!f.Is(self)) return;
                int stacks = self.GetBuffCount(Bloodlust);
                float spd = 1f + 0.02f * stacks;
                float dmg = 1f;
                if (self.HasBuff(NoMercy)) { spd *= 1.5f; dmg = 1.25f; }
                Stat.Set(Stat.AttackSpeed, self, self.attackSpeed * spd);
                Stat.Set(Stat.Damage, self, self.damage * dmg);
                // The +50 armor applies only while the Advance buff lasts, which is the 3s granted
                // by Advance1.
                if (self.HasBuff(Advance)) Stat.Set(Stat.Armor, self, self.armor + 50f);
            };
            // bloodlust DR on the incoming hit
            On.RoR2.HealthComponent.TakeDamage += (orig, self, info) =>
            {
                // This runs before orig, so the game processes the reduced damage and the zeroed
                // force. For example, 15 stacks turn a 100-damage hit into 85.
                if (self && info != null && f.Is(self.body))
                {
                    info.damage *= 1f - 0.01f * self.body.GetBuffCount(Bloodlust);
                    if (self.body.HasBuff(Advance)) info.force = UnityEngine.Vector3.zero; // shove-immune
                }
                orig(self, info);
            };
            // bloodlust accumulates 1000 damage per stack; No Mercy lifesteal on hit
            RoR2.GlobalEventManager.onServerDamageDealt += r =>
            {
                if (!f.Is(r.attackerBody)) return;
                Rage rg = r.attackerBody.GetComponent<Rage>();
                // Feeds the damage actually dealt into Bloodlust accumulation.
                if (rg) rg.Dealt(r.damageDealt);
                // Lifesteal is 20% of the damage dealt, so a 300-damage hit heals 60.
                if (r.attackerBody.HasBuff(NoMercy) && r.attackerBody.healthComponent)
                    r.attackerBody.healthComponent.Heal(r.damageDealt * 0.2f, default, true);
            };
            RoR2.GlobalEventManager.onCharacterDeathGlobal += r =>
            {
                // Kills credited to Conquest let Rage lengthen an active No Mercy window.
                if (!f.Is(r.attackerBody)) return;
                Rage rg = r.attackerBody.GetComponent<Rage>();
                if (rg) rg.Kill();
            };
        }
    }

    // Bloodlust stacks (1 per 1000 damage dealt, max 15), idle drain, No Mercy timer.
    public class Rage : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Cached in Start. The null checks before each buff write cover calls made before Start or
        /// after the body is gone.
        /// </summary>
        private RoR2.CharacterBody body;
        /// <summary>
        /// acc holds damage not yet converted into a stack, idle counts seconds since damage was
        /// last dealt, and drain times the one-second steps of stack loss.
        /// </summary>
        private float acc, idle, drain;
        /// <summary>
        /// Local Bloodlust count, kept between 0 and 15 and pushed to the body only through Set.
        /// </summary>
        private int stacks;
        /// <summary>
        /// mercy is the remaining No Mercy time in seconds. mercyBonus totals the kill extensions
        /// so far and is capped at 3.
        /// </summary>
        private float mercy, mercyBonus;
        void Start() { body = GetComponent<RoR2.CharacterBody>(); }
        public void Dealt(float dmg)
        {
            idle = 0f; drain = 0f;
            acc += dmg;
            // Whole thousands become stacks and the remainder carries over: acc 2500 gives 2
            // stacks and leaves 500. At the cap, extra stacks are dropped, so 14 stacks plus 2
            // yields 15.
            int add = (int)(acc / 1000f);
            if (add > 0) { acc -= add * 1000f; Set(UnityEngine.Mathf.Min(15, stacks + add)); }
        }
        private void Set(int n)
        {
            // Skips the buff write when the count has not changed.
            if (n == stacks) return;
            stacks = n;
            if (body) body.SetBuffCount(ConquestPlugin.Bloodlust.buffIndex, n);
        }
        public void StartMercy()
        {
            // Restarts the 6s window and clears any earlier kill bonuses.
            mercy = 6f; mercyBonus = 0f;
            if (body) body.SetBuffCount(ConquestPlugin.NoMercy.buffIndex, 1);
        }
        /// <summary>
        /// Kills count only while No Mercy is running. Each adds 0.5s until the bonus reaches 3s,
        /// so the longest window is 9s.
        /// </summary>
        public void Kill() { if (mercy > 0f && mercyBonus < 3f) { mercy += 0.5f; mercyBonus += 0.5f; } }
        void FixedUpdate()
        {
            // Timers advance only on the server, which is where the buff counts are set.
            if (!UnityEngine.Networking.NetworkServer.active || !body) return;
            float dt = UnityEngine.Time.fixedDeltaTime;
            idle += dt;
            // After 8s without dealing damage, the drain timer runs and removes one stack per full
            // second. Dealing any damage resets both timers in Dealt.
            if (idle >= 8f && stacks > 0)
            {
                drain += dt;
                if (drain >= 1f) { drain = 0f; Set(stacks - 1); }
            }
            if (mercy > 0f)
            {
                mercy -= dt;
                // The buff is cleared once, when the timer crosses zero. mercy then stays at or
                // below zero until StartMercy is called again.
                if (mercy <= 0f) body.SetBuffCount(ConquestPlugin.NoMercy.buffIndex, 0);
            }
        }
    }
}
