// Stand-in for the game's assemblies (RoR2, RoR2.Skills, EntityStates, KinematicCharacterController)
// and the On.RoR2 hook assembly: only the members the plug-in calls, behaving as the game does in the
// plain case. Renderer, sound engine, camera and animation are plain stand-ins that do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    /// <summary>
    /// ForceUnground has an empty body in this stub. In KinematicCharacterController it detaches
    /// the motor from the ground for the given time.
    /// </summary>
    public class KinematicCharacterMotor { public void ForceUnground(float time = 0.1f) { } }
}

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum BuffIndex { None = -1 }
    [Flags] public enum DamageType : uint { Generic = 0, Stun1s = 32 }
    public enum DamageTypeExtended : uint { Generic = 0 }
    public enum DamageSource { NoneSpecified, Primary, Secondary, Utility, Special }
    public struct ProcChainMask { }
    public struct Wave { public float amplitude, frequency; }
    public struct DamageTypeCombo
    {
        public DamageType damageType; public DamageTypeExtended damageTypeExtended; public DamageSource damageSource;
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source) { damageType = type; damageTypeExtended = extended; damageSource = source; }
    }
    public struct TeamMask
    {
        private int mask;
        public static TeamMask GetEnemyTeams(TeamIndex team) => new TeamMask { mask = ~(1 << (int)team) };
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
    }

    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, GameObject> loaded = new Dictionary<string, GameObject>();
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (!loaded.TryGetValue(path, out GameObject g))
            {
                // A body path gives a bare object that holds only the components added in Body,
                // with CharacterBody's default stats. The game instead loads the full prefab, with
                // its own stats, model and states.
                if (path.StartsWith("Prefabs/CharacterBodies/")) g = Body(path.Substring(24));
                else if (path.StartsWith("Prefabs/Effects/")) g = new GameObject(path, false);
                else return null;
                loaded[path] = g;
            }
            return g as T;
        }
        private static GameObject Body(string name)
        {
            GameObject g = new GameObject(name, false);
            CharacterBody body = g.AddComponent<CharacterBody>();
            body.healthComponent = g.AddComponent<HealthComponent>();
            body.healthComponent.body = body;
            g.AddComponent<TeamComponent>();
            g.AddComponent<CharacterMotor>();
            g.AddComponent<CharacterDirection>();
            g.AddComponent<InputBankTest>();
            g.AddComponent<SkillLocator>();
            g.AddComponent<SetStateOnHurt>();
            g.AddComponent<HurtBox>().healthComponent = body.healthComponent;
            g.AddComponent<CapsuleCollider>().radius = 0.5f;
            foreach (string machine in new[] { "Body", "Weapon" }) g.AddComponent<EntityStateMachine>().customName = machine;
            return g;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Color bodyColor;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseDamage = 12f, levelDamage = 2.4f, baseArmor, baseRegen = 1f,
            baseMoveSpeed = 7f, baseAttackSpeed = 1f, baseCrit, level = 1f;
        public bool isBoss;
        public HealthComponent healthComponent;
        public float maxHealth { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float attackSpeed { get; private set; }
        public float moveSpeed { get; private set; }
        public float crit { get; private set; }
        public Vector3 corePosition => transform.position;
        private Dictionary<BuffIndex, int> buffs;
        private List<KeyValuePair<BuffDef, float>> timedBuffs;

        void Awake()
        {
            buffs = new Dictionary<BuffIndex, int>();
            timedBuffs = new List<KeyValuePair<BuffDef, float>>();
            RecalculateStats();
        }
        /// <summary>
        /// In this stub, stats come only from base and level values. The game's RecalculateStats
        /// also adds in items, buffs and other modifiers before the hooks see the result.
        /// </summary>
        public void RecalculateStats() => On.RoR2.CharacterBody.Call(this, self =>
        {
            self.maxHealth = self.baseMaxHealth + self.levelMaxHealth * (self.level - 1f);
            self.damage = self.baseDamage + self.levelDamage * (self.level - 1f);
            self.armor = self.baseArmor; self.crit = self.baseCrit;
            self.attackSpeed = self.baseAttackSpeed; self.moveSpeed = self.baseMoveSpeed;
        });
        public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff.buffIndex, out int n) ? n : 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public void SetBuffCount(BuffIndex buff, int count) { buffs[buff] = count; RecalculateStats(); }
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            timedBuffs.Add(new KeyValuePair<BuffDef, float>(buff, duration));
            SetBuffCount(buff.buffIndex, buff.canStack ? GetBuffCount(buff) + 1 : 1);
        }
        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                BuffDef buff = timedBuffs[i].Key;
                timedBuffs[i] = new KeyValuePair<BuffDef, float>(buff, timedBuffs[i].Value - Time.fixedDeltaTime);
                if (timedBuffs[i].Value > 0f) continue;
                timedBuffs.RemoveAt(i);
                SetBuffCount(buff.buffIndex, buff.canStack ? GetBuffCount(buff) - 1 : timedBuffs.Any(t => t.Key == buff) ? 1 : 0);
            }
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health;
        public float fullHealth => body.maxHealth;
        public bool alive => health > 0f;
        public float combinedHealthFraction => health / fullHealth;
        void Awake() { health = fullHealth; }
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call(this, damageInfo, (self, info) =>
        {
            if (!self.alive) return;
            // Here a crit doubles the damage, and armor scales it by 100/(100+armor) whatever the
            // armor's sign; for example, 36 damage against 20 armor deals 30. The game uses the
            // attacker's crit multiplier, uses another curve for negative armor, and takes barrier
            // and shield first.
            float dealt = info.damage * (info.crit ? 2f : 1f) * 100f / (100f + self.body.armor);
            self.health = Math.Max(0f, self.health - dealt);
            CharacterMotor motor = self.GetComponent<CharacterMotor>();
            if (motor) motor.velocity += info.force / motor.mass;
            SetStateOnHurt stun = self.GetComponent<SetStateOnHurt>();
            if (stun && stun.canBeStunned && (info.damageType.damageType & DamageType.Stun1s) != 0) stun.SetStun(1f);
            GlobalEventManager.Raise(new DamageReport { attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null, victimBody = self.body, damageDealt = dealt }, !self.alive);
        });
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            float before = health;
            health = Math.Min(fullHealth, health + amount);
            return health - before;
        }
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public class CharacterDirection : MonoBehaviour { public Vector3 forward = Vector3.forward; }
    public class InputBankTest : MonoBehaviour { public Vector3 aimDirection = Vector3.forward; public Vector3 aimOrigin => transform.position; }
    public class HurtBox : MonoBehaviour { public HealthComponent healthComponent; }
    public class SetStateOnHurt : MonoBehaviour { public bool canBeStunned = true; public float stunDuration; public void SetStun(float duration) => stunDuration = duration; }
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity, rootMotion;
        public float mass = 100f;
        public KinematicCharacterController.KinematicCharacterMotor Motor = new KinematicCharacterController.KinematicCharacterMotor();
        void FixedUpdate() { transform.position += velocity * Time.fixedDeltaTime + rootMotion; rootMotion = Vector3.zero; }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient;
        public bool crit;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
    }
    public class DamageReport { public CharacterBody attackerBody, victimBody; public float damageDealt; }

    public class GlobalEventManager
    {
        public static readonly GlobalEventManager instance = new GlobalEventManager();
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        internal static void Raise(DamageReport report, bool died)
        {
            onServerDamageDealt?.Invoke(report);
            if (died) onCharacterDeathGlobal?.Invoke(report);
        }
        /// <summary>
        /// OnHitEnemy and OnHitAll do nothing in this stub. In the game, they trigger the
        /// attacker's on-hit item effects.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Angle }
        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter, maxAngleFilter;
        public TeamMask teamMaskFilter;
        /// <summary>
        /// filterByLoS is never read in this stub. The game's search drops hurt boxes that are out
        /// of line of sight when it is set.
        /// </summary>
        public bool filterByLoS;
        public SortMode sortMode;
        private List<HurtBox> candidates;
        public void RefreshCandidates()
        {
            candidates = Stubs.Host.Live.Select(g => g.GetComponent<HurtBox>())
                .Where(h => h && h.healthComponent.alive && teamMaskFilter.HasTeam(h.GetComponent<TeamComponent>().teamIndex)
                    && Vector3.Distance(h.transform.position, searchOrigin) <= maxDistanceFilter && Angle(h) <= maxAngleFilter)
                .OrderBy(h => sortMode == SortMode.Angle ? Angle(h) : 0f)
                .ToList();
        }
        private float Angle(HurtBox h) => Vector3.Angle(searchDirection, h.transform.position - searchOrigin);
        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(h => h.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public struct HurtBoxReference
    {
        private int id;
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => new HurtBoxReference { id = hurtBox ? hurtBox.gameObject.id : 0 };
        public void Write(NetworkWriter writer) { for (int i = 0; i < 32; i += 8) writer.Write((byte)(id >> i)); }
        public void Read(NetworkReader reader) { id = 0; for (int i = 0; i < 32; i += 8) id |= reader.ReadByte() << i; }
        public HurtBox ResolveHurtBox() { int target = id; return Stubs.Host.Live.Find(g => g.id == target)?.GetComponent<HurtBox>(); }
    }

    public class BuffDef : ScriptableObject { public Color buffColor; public bool canStack, isDebuff; public Sprite iconSprite; public BuffIndex buffIndex = BuffIndex.None; }
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public GameObject bodyPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }
    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
        public SkillDef skillDef => skillFamily.variants[0].skillDef;
        public float cooldownRemaining;
        private int step;
        private float sinceStep;
        private EntityStateMachine Machine => EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
        public bool ExecuteIfReady()
        {
            EntityStateMachine machine = Machine;
            if (cooldownRemaining > 0f || !machine || machine.state.GetMinimumInterruptPriority() > skillDef.interruptPriority) return false;
            EntityState state = (EntityState)Activator.CreateInstance(skillDef.activationState.stateType);
            if (skillDef is SteppedSkillDef stepped && state is SteppedSkillDef.IStepSetter setter)
            {
                setter.SetStep(step);
                step = (step + 1) % stepped.stepCount;
                sinceStep = 0f;
            }
            machine.SetNextState(state);
            cooldownRemaining = skillDef.baseRechargeInterval;
            return true;
        }
        void FixedUpdate()
        {
            cooldownRemaining = Math.Max(0f, cooldownRemaining - Time.fixedDeltaTime);
            if (skillDef is SteppedSkillDef stepped && Machine.state.GetType() != skillDef.activationState.stateType
                && (sinceStep += Time.fixedDeltaTime) > stepped.stepGraceDuration) step = 0;
        }
    }

    public class Console
    {
        public static readonly Console instance = new Console();
        private readonly Dictionary<string, ConVar.BaseConVar> vars = new Dictionary<string, ConVar.BaseConVar>
        {
            ["volume_master"] = new ConVar.BaseConVar("100"), ["volume_sfx"] = new ConVar.BaseConVar("100")
        };
        public ConVar.BaseConVar FindConVar(string name) => vars.TryGetValue(name, out ConVar.BaseConVar v) ? v : null;
    }

    public class EffectData { public Vector3 origin; public float scale; }
    public static class EffectManager
    {
        /// <summary>
        /// Both effect calls have empty bodies in this stub. The game spawns the prefab and, when
        /// transmit is true, sends it to the other peers.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) { }
        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit) { }
    }
    public static class Util { public static uint PlaySound(string soundString, GameObject gameObject) => 0; }
    public static class ShakeEmitter { public static void CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale) { } }
}

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        private string value;
        public BaseConVar(string value) { this.value = value; }
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public SerializableEntityStateType activationState;
        public float baseRechargeInterval;
        public InterruptPriority interruptPriority;
        public Sprite icon;
    }
    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }
        public int stepCount;
        public float stepGraceDuration;
    }
    public class SkillFamily : ScriptableObject
    {
        public struct Variant { public SkillDef skillDef; }
        public Variant[] variants;
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Death }
    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        public bool hasAuthority = true;
        public EntityState state { get; private set; }
        private EntityState nextState;
        void Awake() { state = MainState(); state.outer = this; state.OnEnter(); }
        public void SetNextState(EntityState newState) { nextState = newState; }
        public void SetNextStateToMain() => SetNextState(MainState());
        private EntityState MainState() => (EntityState)Activator.CreateInstance(mainStateType.stateType);
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.components.OfType<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
        public bool IsInMainState() => nextState == null && state.GetType() == mainStateType.stateType;
        void FixedUpdate()
        {
            if (nextState != null)
            {
                state.OnExit();
                state = nextState;
                nextState = null;
                state.outer = this;
                state.OnEnter();
            }
            state.FixedUpdate();
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        public bool isAuthority => outer.hasAuthority;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void OnExit() { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        protected T GetComponent<T>() => gameObject.GetComponent<T>();
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) { }
    }
    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat, damageStat, moveSpeedStat;
        public override void OnEnter()
        {
            attackSpeedStat = characterBody.attackSpeed;
            damageStat = characterBody.damage;
            moveSpeedStat = characterBody.moveSpeed;
        }
        protected Ray GetAimRay() { InputBankTest aim = GetComponent<InputBankTest>(); return new Ray(aim.aimOrigin, aim.aimDirection); }
        protected void StartAimMode(float duration, bool snap = false) { }
        protected bool RollCrit() => UnityEngine.Random.value * 100f < characterBody.crit;
        protected TeamIndex GetTeam() => GetComponent<TeamComponent>().teamIndex;
    }
}

namespace On.RoR2
{
    // Hook events: each handler wraps the ones added before it, the original method innermost.
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        public static event hook_RecalculateStats RecalculateStats;
        internal static void Call(global::RoR2.CharacterBody self, orig_RecalculateStats orig)
        {
            foreach (hook_RecalculateStats hook in RecalculateStats?.GetInvocationList() ?? new Delegate[0]) { orig_RecalculateStats inner = orig; orig = s => hook(inner, s); }
            orig(self);
        }
    }
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage;
        internal static void Call(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage orig)
        {
            foreach (hook_TakeDamage hook in TakeDamage?.GetInvocationList() ?? new Delegate[0]) { orig_TakeDamage inner = orig; orig = (s, i) => hook(inner, s, i); }
            orig(self, damageInfo);
        }
    }
}
