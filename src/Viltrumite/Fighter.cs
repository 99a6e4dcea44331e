/*
 * Builds a playable survivor from public fields that the caller fills in before Init. Init clones
 * the game's Loader body, writes the stats and language tokens onto the clone, registers the body
 * and a SurvivorDef, and then sets up audio from the dir's audio folder. Passive and Skill edit
 * Body, so they need a successful Init first; each Skill call adds a GenericSkill with a
 * one-variant family and fills one locator slot. Every token key is the upper-cased Name, an
 * underscore and a part, which is how Is recognises the body later.
 */
using System;
using System.IO;
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Viltrumite
{
    // A survivor built on a clone of a game body: stats, language tokens, survivor def, buffs and
    // skills, all registered through R2API.
    public class Fighter
    {
        /// <summary>
        /// Init writes to this log when a prefab is missing, so it has to be set before Init runs.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// The fighter being registered; the plug-in's hooks read it.
        /// </summary>
        public static Fighter I;
        /// <summary>
        /// These are shared game effect prefabs loaded by Init. Area spawns HitEffect at each
        /// target it hits.
        /// </summary>
        public static GameObject Shockwave, HitEffect;

        /// <summary>
        /// These are display texts. Each one is registered as language text under a key built from
        /// Name.
        /// </summary>
        public string Name, Display, Subtitle, Description, Outro, Fail;
        public Color Color;
        /// <summary>
        /// Init copies these onto the clone. HurtRadius sizes the hurt box capsule, and Sort
        /// becomes the survivor's desired sort position.
        /// </summary>
        public float Health, LevelHealth, Damage, LevelDamage, Armor, Regen, Speed, Mass, HurtRadius, Sort;
        public GameObject Body;

        public bool Init(string dir)
        {
            I = this;
            GameObject source = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LoaderBody");
            Shockwave = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/LoaderGroundSlam");
            HitEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/OmniImpactVFXLoader");
            if (!source || !Shockwave || !HitEffect)
            {
                Log.LogError(Name + ": a body or effect prefab of the game is missing; nothing registered");
                return false;
            }
            // The clone is named Name + "Body", and the true argument registers it for networking.
            Body = PrefabAPI.InstantiateClone(source, Name + "Body", true);
            CharacterBody body = Body.GetComponent<CharacterBody>();
            // Token registers the text and returns the key. For example, a Name of "Hero" gives
            // the key "HERO_NAME".
            body.baseNameToken = Token("NAME", Display);
            body.subtitleNameToken = Token("SUBTITLE", Subtitle);
            body.bodyColor = Color;
            body.baseMaxHealth = Health; body.levelMaxHealth = LevelHealth;
            body.baseDamage = Damage; body.levelDamage = LevelDamage;
            body.baseArmor = Armor; body.baseRegen = Regen; body.baseMoveSpeed = Speed;
            Body.GetComponent<CharacterMotor>().mass = Mass;
            // Only the first HurtBox among the children is resized, and it has to carry a
            // CapsuleCollider.
            Body.GetComponentInChildren<HurtBox>().GetComponent<CapsuleCollider>().radius = HurtRadius;

            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = Name;
            survivor.bodyPrefab = Body;
            // The survivor reuses the body's name key rather than registering the name a second
            // time.
            survivor.displayNameToken = body.baseNameToken;
            survivor.descriptionToken = Token("DESCRIPTION", Description);
            survivor.outroFlavorToken = Token("OUTRO_FLAVOR", Outro);
            survivor.mainEndingEscapeFailureFlavorToken = Token("OUTRO_FAILURE", Fail);
            survivor.primaryColor = Color;
            survivor.desiredSortPosition = Sort;
            ContentAddition.AddBody(Body);
            ContentAddition.AddSurvivorDef(survivor);
            // Audio is read from the "audio" folder inside dir, after body and survivor are
            // registered.
            WinAudio.Init(Path.Combine(dir, "audio"));
            return true;
        }

        /// <summary>
        /// This method is static, so buffs can be made without an instance. The name given here is
        /// also the key the example uses to find a buff again.
        /// </summary>
        public static BuffDef Buff(string name, Color color, bool canStack, bool isDebuff, Sprite icon)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            buff.iconSprite = icon;
            ContentAddition.AddBuffDef(buff);
            return buff;
        }

        /// <summary>
        /// Needs Body, so it must come after Init. The texts go under the PASSIVE_NAME and
        /// PASSIVE_DESCRIPTION keys.
        /// </summary>
        public void Passive(string name, string description)
        {
            SkillLocator locator = Body.GetComponent<SkillLocator>();
            // passiveSkill is a struct field, so these assignments change the locator's own value
            // in place.
            locator.passiveSkill.enabled = true;
            locator.passiveSkill.skillNameToken = Token("PASSIVE_NAME", name);
            locator.passiveSkill.skillDescriptionToken = Token("PASSIVE_DESCRIPTION", description);
        }

        /// <summary>
        /// Registers the skill with a one-variant family and puts it in the locator slot that slot
        /// names: PRIMARY, SECONDARY, UTILITY or SPECIAL.
        /// </summary>
        public T Skill<T>(string slot, string name, string description, Type stateType, string machineName, float cooldown,
            InterruptPriority interruptPriority, Sprite icon) where T : SkillDef
        {
            // Making T a type parameter lets a caller create subclasses such as SteppedSkillDef
            // and set their extra fields on the returned def.
            T skill = ScriptableObject.CreateInstance<T>();
            // For example, a Name of "Hero" and the slot "PRIMARY" give the skill name
            // "Hero_PRIMARY" and the keys HERO_PRIMARY_NAME and HERO_PRIMARY_DESCRIPTION.
            skill.skillName = Name + "_" + slot;
            skill.skillNameToken = Token(slot + "_NAME", name);
            skill.skillDescriptionToken = Token(slot + "_DESCRIPTION", description);
            skill.activationState = new SerializableEntityStateType(stateType);
            // This must match the customName of an EntityStateMachine on the body, or the skill
            // has no machine to run in.
            skill.activationStateMachineName = machineName;
            skill.baseRechargeInterval = cooldown;
            skill.interruptPriority = interruptPriority;
            skill.icon = icon;
            ContentAddition.AddSkillDef(skill);

            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill } };
            ContentAddition.AddSkillFamily(family);
            // Each call adds a new component. Any slot string other than the four names below
            // still registers the skill and adds the component, but fills no locator slot.
            GenericSkill generic = Body.AddComponent<GenericSkill>();
            generic.skillFamily = family;
            SkillLocator locator = Body.GetComponent<SkillLocator>();
            switch (slot)
            {
                case "PRIMARY": locator.primary = generic; break;
                case "SECONDARY": locator.secondary = generic; break;
                case "UTILITY": locator.utility = generic; break;
                case "SPECIAL": locator.special = generic; break;
            }
            return skill;
        }

        /// <summary>
        /// A null or destroyed body gives false. Any body whose name token equals this fighter's
        /// key counts as a match.
        /// </summary>
        public bool Is(CharacterBody body) => body && body.baseNameToken == Key("NAME");

        /// <summary>
        /// ToUpperInvariant keeps the keys independent of the current culture.
        /// </summary>
        private string Key(string part) => Name.ToUpperInvariant() + "_" + part;
        private string Token(string part, string text)
        {
            LanguageAPI.Add(Key(part), text);
            return Key(part);
        }
    }
}
