/*
 * Entity states for Conquest's primary, secondary and utility skills. The local authority picks
 * targets, drives movement and advances the state machine, while the server applies direct damage,
 * stuns and buffs. Beatdown's combo step and Bonebreaker's target are written in OnSerialize so
 * other peers replay the same attack. Swing, grab and crush timings divide by attack speed.
 * Beatdown and Bonebreaker return to the main state when their time runs out, while Advance1
 * chains into Advance2.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using System.Linq;

namespace ConquestMod
{
    // M1: Savage Beatdown - 1x200%, 1x250%, 1x350% + 50% under 25% hp
    public class Beatdown : Viltrumite.FState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// Indexed by the combo step from 0 to 2 that SetStep supplies. Both tables must keep three
        /// entries to match stepCount.
        /// </summary>
        private static readonly float[] Coef = { 2f, 2.5f, 3.5f };
        private static readonly float[] Dur = { 0.5f, 0.6f, 0.75f };
        private int step;
        private float duration;
        private bool hit;

        public void SetStep(int i) { step = i; }
        public override void OnEnter()
        {
            base.OnEnter();
            // Faster attacks shorten each swing: the finisher's 0.75s becomes 0.5s at 1.5 attack
            // speed, with its hit landing at 0.2s.
            duration = Dur[step] / attackSpeedStat;
            StartAimMode(duration + 0.5f);
            PlayFull("Primary" + (step + 1), duration);
            Util.PlaySound(step == 2 ? "Play_merc_m1_hard_swing" : "Play_loader_m1_swing", gameObject);
            if (step == 2) { Sfx("sfx_h"); Vo("vo_heavy"); }
            else { Sfx("sfx_l"); if (Random.value < 0.3f) Vo(step == 0 ? "vo_light" : "vo_med"); }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // During the first 40% of the swing, the authority lunges the body forward. The lunge
            // is scaled so that a movement speed of 7.5 gives 3 m/s.
            if (isAuthority && characterMotor && fixedAge < duration * 0.4f)
                characterMotor.rootMotion += Fwd * (3f * moveSpeedStat / 7.5f * Time.fixedDeltaTime);
            // The hit fires exactly once, at 40% of the swing, guarded by the hit flag.
            if (!hit && fixedAge >= duration * 0.4f)
            {
                hit = true;
                // Steps 0 and 1 strike a 2.4 radius just ahead, each with its own coefficient.
                if (step < 2) Area(Front(1.7f, 1f), 2.4f, Coef[step], DamageSource.Primary, 500f);
                else
                {
                    // finisher: shockwave in front, +50% vs targets under 25% hp
                    Area(Front(2f, 0.6f), 3.5f, Coef[2], DamageSource.Primary, 1500f, DamageType.Generic, hc => hc.combinedHealthFraction < 0.25f ? 1.5f : 1f);
                    EffectManager.SpawnEffect(Viltrumite.Fighter.Shockwave, new EffectData { origin = Front(2f, 0.2f), scale = 3.5f }, false);
                    Util.PlaySound("Play_captain_m1_hit", gameObject);
                    // The heavy impact sound plays only if something is inside the blast radius.
                    if (Near(Front(2f, 0.6f), 3.5f)) Sfx("sfx_h_hit");
                    Shake(Front(2f, 1f), 1.2f, 0.25f, 20f);
                }
            }
            // Only the authority ends the state; other peers follow its state change.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until the hit lands, only Skill-priority input can cancel the swing. Afterwards any
            // input can, including the next combo step.
            return hit ? InterruptPriority.Any : InterruptPriority.Skill;
        }
        /// <summary>
        /// The step is sent as a single byte so all peers index the same tables.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)step); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); step = r.ReadByte(); }
    }

    // S (Stunning): leap up to 18m at the enemy under the crosshair, grab it, crush it.
    public class Bonebreaker : Viltrumite.FState
    {
        /// <summary>
        /// Grab and crush durations are divided by attack speed in OnEnter. MaxLeap limits the leap
        /// phase in seconds, and Reach is the distance at which the leap stops.
        /// </summary>
        private const float GrabDur = 0.4f, CrushDur = 0.65f, Range = 18f, LeapSpeed = 45f, MaxLeap = 0.5f, Reach = 2.8f;
        private HurtBox target;
        private bool grabbing, crushing, crushed;
        private float grabDur, crushDur, grabAt;
        /// <summary>
        /// Filled by OnDeserialize on non-authority peers and resolved into target in OnEnter.
        /// </summary>
        private HurtBoxReference targetRef;

        public override void OnEnter()
        {
            base.OnEnter();
            grabDur = GrabDur / attackSpeedStat;
            crushDur = CrushDur / attackSpeedStat;
            // Aim mode covers the longest possible sequence: a full leap, the grab, the crush and
            // 0.3s to spare.
            StartAimMode(MaxLeap + grabDur + crushDur + 0.3f, true);
            // target = enemy under the crosshair (flying ones too); authority picks, others mirror
            if (isAuthority)
            {
                Ray ray = GetAimRay();
                BullseyeSearch s = new BullseyeSearch
                {
                    viewer = characterBody, searchOrigin = ray.origin, searchDirection = ray.direction,
                    maxDistanceFilter = Range, maxAngleFilter = 20f,
                    teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()), filterByLoS = true,
                    sortMode = BullseyeSearch.SortMode.Angle
                };
                // Sorting by angle puts the candidate nearest the crosshair first. FirstOrDefault
                // leaves target null when nothing lies within 18m and 20 degrees with line of
                // sight.
                s.RefreshCandidates();
                // Removes Conquest itself from the candidates.
                s.FilterOutGameObject(gameObject);
                target = s.GetResults().FirstOrDefault();
            }
            else target = targetRef.ResolveHurtBox();
            // unground so the leap can leave the floor when the target is out of reach
            if (target && characterMotor && isAuthority && Dist() > Reach)
                characterMotor.Motor.ForceUnground(0.1f);
            Vo("vo_grab");
            Util.PlaySound("Play_loader_shift_release", gameObject);
        }
        /// <summary>
        /// Returns 0 when there is no target, so the leap check fails and the grab starts at once.
        /// </summary>
        private float Dist() { return target ? Vector3.Distance(target.transform.position, characterBody.corePosition) : 0f; }
        private bool Alive { get { return target && target.healthComponent && target.healthComponent.alive; } }
        void StartGrab()
        {
            grabbing = true;
            grabAt = fixedAge;
            PlayFull("Grab", grabDur);
            Sfx("sfx_grab");
            // The stun is applied on the server and lasts through both grab and crush. Targets
            // that cannot be stunned receive none.
            if (NetworkServer.active && Alive)
            {
                SetStateOnHurt ssoh = target.healthComponent.GetComponent<SetStateOnHurt>();
                if (ssoh && ssoh.canBeStunned) ssoh.SetStun(grabDur + crushDur);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!grabbing)
            {
                // The leap continues while the target lives, is beyond Reach, and less than 0.5s
                // has passed. At 45 m/s this covers up to 22.5m, more than the 18m search range.
                // If any condition fails, including having no target, control falls through to the
                // grab.
                if (Alive && Dist() > Reach && fixedAge < MaxLeap)
                {
                    Vector3 d = target.transform.position - characterBody.corePosition;
                    if (isAuthority && characterMotor) characterMotor.velocity = d.normalized * LeapSpeed;
                    if (characterDirection)
                    {
                        Vector3 flat = new Vector3(d.x, 0f, d.z);
                        // Faces the target on the horizontal plane only, and skips turning when
                        // the target is almost straight above or below.
                        if (flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
                    }
                    return;
                }
                // StartGrab runs once, because grabbing stays true from then on.
                StartGrab();
            }
            // Holds Conquest in place, even in midair, for the whole grab and crush.
            if (characterMotor && isAuthority) characterMotor.velocity = Vector3.zero;
            // Crush timings count from the grab rather than from entry, since the leap length
            // varies.
            float t = fixedAge - grabAt;
            if (!crushing && t >= grabDur)
            {
                crushing = true;
                PlayFull("Crush", crushDur);
            }
            if (crushing && !crushed && t >= grabDur + crushDur * 0.4f)
            {
                crushed = true;
                // A target that died or drifted beyond 4.3m counts as a miss.
                HealthComponent hc = Alive && Dist() <= 4.3f ? target.healthComponent : null;
                if (NetworkServer.active && hc)
                {
                    // Bosses never get the low-health bonus. With damageStat 14, the hit deals 70,
                    // or 105 on a target below 30% health.
                    bool low = hc.combinedHealthFraction < 0.3f && !(hc.body && hc.body.isBoss);
                    DamageInfo d = new DamageInfo
                    {
                        attacker = gameObject, inflictor = gameObject,
                        damage = damageStat * (low ? 7.5f : 5f), crit = RollCrit(), procCoefficient = 1f,
                        position = target.transform.position, force = Vector3.down * 2000f,
                        damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.Secondary)
                    };
                    hc.TakeDamage(d);
                    // Called explicitly so that on-hit and on-hit-all item effects run for this
                    // direct hit.
                    GlobalEventManager.instance.OnHitEnemy(d, hc.gameObject);
                    GlobalEventManager.instance.OnHitAll(d, hc.gameObject);
                    EffectManager.SimpleImpactEffect(Viltrumite.Fighter.HitEffect, target.transform.position, Vector3.up, true);
                }
                else if (!hc)
                    // missed: AoE near the landing so the swing still feels impactful
                    Area(Front(1.6f, 1f), 2.2f, 5f, DamageSource.Secondary, 800f, DamageType.Stun1s);
                Util.PlaySound("Play_captain_m1_hit", gameObject);
                Sfx("sfx_crush");
                Shake(characterBody.corePosition, 1.5f, 0.25f, 20f);
            }
            // Ends on the authority once grab time plus crush time have passed since the grab
            // began.
            if (isAuthority && t >= grabDur + crushDur) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Sends the chosen target so other peers crush the same enemy.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); HurtBoxReference.FromHurtBox(target).Write(w); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); targetRef.Read(r); }
        /// <summary>
        /// PrioritySkill keeps ordinary skill input from cancelling the grab midway.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.PrioritySkill; }
    }

    // U: Unstoppable Advance wind-up, then Advance2.
    public class Advance1 : Viltrumite.FState
    {
        private const float Dur = 0.15f;
        public override void OnEnter()
        {
            base.OnEnter();
            PlayFull("ChargeStart", Dur);
            // The 3s Advance buff drives the +50 armor and knockback immunity in the
            // ConquestPlugin hooks. It is added on the server only.
            if (NetworkServer.active) characterBody.AddTimedBuff(ConquestPlugin.Advance, 3f);
            Vo("vo_charge");
            Sfx("sfx_charge");
            Util.PlaySound("Play_loader_shift_release", gameObject);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && characterMotor) characterMotor.velocity = Vector3.zero; // brief wind-up plant
            // After 0.15s, control passes to Advance2, one of the states registered by hand in
            // Awake.
            if (isAuthority && fixedAge >= Dur) outer.SetNextState(new Advance2());
        }
        /// <summary>
        /// Only death can interrupt the wind-up.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Death; }
    }
}
