/*
 * Drives a timed, steerable charge: the body runs flat along its aim, and a hit area just ahead
 * knocks targets out to the side they are on. After 0.75 s the authority hands off to Advance3.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
using Viltrumite;

namespace ConquestMod
{
    public class Advance2 : FState
    {
        private const float Dur = 0.75f, Speed = 26f;
        /// <summary>
        /// Flattened, normalized heading, shared by the movement, the hit area and the knockback
        /// lambda.
        /// </summary>
        private Vector3 dir;
        /// <summary>
        /// The same set is passed to every Area call for the whole charge.
        /// </summary>
        private readonly HashSet<HealthComponent> once = new HashSet<HealthComponent>();
        /// <summary>
        /// Starts at 0, so the first contact plays its sound at once.
        /// </summary>
        private float hitSoundCd;
        public override void OnEnter()
        {
            base.OnEnter();
            dir = GetAimRay().direction;
            dir.y = 0f;
            // A near-vertical aim flattens to almost zero length, so the body's forward is used
            // instead.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Fwd;
            if (!isAuthority)
            {
                dir = Fwd;
            }
            PlayFull("ChargeLoop", 0.18f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority)
            {
                dir = Fwd;
            }
            if (isAuthority && characterMotor)
            {
                Vector3 want = GetAimRay().direction;
                want.y = 0f;
                if (want.sqrMagnitude > 0.01f)
                {
                    // Turns at most π/2 rad per second, so the heading can swing at most about
                    // 67.5° over the 0.75 s charge.
                    dir = Vector3.RotateTowards(dir, want.normalized, (float)System.Math.PI * 0.5f * Time.fixedDeltaTime, 0f);
                }
                // Only horizontal speed is set, so gravity and jumps still act on y.
                characterMotor.velocity = new Vector3(dir.x * Speed, characterMotor.velocity.y, dir.z * Speed);
                if (characterDirection)
                {
                    characterDirection.forward = dir;
                }
            }
            // Hitbox tracks the sweep ahead of the body, with knockback out to the side
            Area(characterBody.corePosition + dir * 1.2f, 2.4f, 2f, DamageSource.Utility, 0f, default, null, once, hb =>
                {
                    // Picks the horizontal perpendicular and flips it toward the target's side.
                    // For dir (0,0,1) and a target at +x, side is (1,0,0), (1,0.4,0.5) normalizes,
                    // and the force is about (2106,842,1053).
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    if (Vector3.Dot(hb.transform.position - characterBody.corePosition, side) < 0f)
                    {
                        side = -side;
                    }
                    return (side + dir * 0.5f + Vector3.up * 0.4f).normalized * 2500f;
                });
            // Sounds are limited to one play per 0.25 s while something is near the sweep.
            if (fixedAge >= hitSoundCd && Near(characterBody.corePosition + dir * 1.2f, 2.4f))
            {
                hitSoundCd = fixedAge + 0.25f;
                Util.PlaySound("Play_bison_charge_attack_collide", gameObject);
                Sfx("sfx_charge_hit", 1f);
            }
            if (isAuthority && fixedAge >= Dur)
            {
                outer.SetNextState(new Advance3());
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only Death-priority interrupts can cut the charge short.
            return InterruptPriority.Death;
        }
    }
}
