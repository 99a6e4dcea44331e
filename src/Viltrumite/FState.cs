/*
 * Gives skill states shared helpers: points ahead of the body along its facing, full-body
 * animation, sound, camera shake and a sphere hit test. Near and Area both go through Enemies, a
 * BullseyeSearch of enemy-team hurt boxes around the centre that leaves out the body's own object.
 * Area scales each hit by damageStat, which BaseState fills when the state is entered. A caller
 * that passes the same once set to several calls hits each health component at most once across
 * all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Viltrumite
{
    // Base of the fighter's skill states: facing, reach, full-body animation, sound, camera shake
    // and area hits.
    public class FState : BaseState
    {
        /// <summary>
        /// The facing comes from CharacterDirection, not the aim ray. Front, the default push in
        /// Area and the search direction all follow where the body points.
        /// </summary>
        protected Vector3 Fwd => characterDirection.forward;

        /// <summary>
        /// The point distance ahead of the body's feet, height above them.
        /// </summary>
        protected Vector3 Front(float distance, float height) => characterBody.transform.position + Fwd * distance + Vector3.up * height;

        /// <summary>
        /// The duration drives the Attack.playbackRate parameter, so the clip on the full-body
        /// override layer is fitted to the state's length.
        /// </summary>
        protected void PlayFull(string animation, float duration) => PlayAnimation("FullBody, Override", animation, "Attack.playbackRate", duration);
        protected void Sfx(string group, float gain = 1f) => WinAudio.Sfx(group, gain);
        protected void Vo(string group) => WinAudio.Voice(group);
        /// <summary>
        /// Only the amplitude varies. The frequency is fixed at 30, and the last argument scales
        /// the radius with the emitter's local scale.
        /// </summary>
        protected void Shake(Vector3 position, float amplitude, float duration, float radius) =>
            ShakeEmitter.CreateSimpleShakeEmitter(position, new Wave { amplitude = amplitude, frequency = 30f }, duration, radius, true);

        /// <summary>
        /// Near is true as soon as any enemy hurt box lies in the sphere. It has no server check,
        /// so it gives the same answer on every peer, unlike Area.
        /// </summary>
        protected bool Near(Vector3 center, float radius) => Enemies(center, radius).Any();

        /// <summary>
        /// Server only: each living enemy in the sphere takes one hit, unless once already holds
        /// it; force is push(hurt box) when given, else along Fwd.
        /// </summary>
        protected void Area(Vector3 center, float radius, float coefficient, DamageSource source, float force,
            DamageType type = default, Func<HealthComponent, float> multiplier = null,
            HashSet<HealthComponent> once = null, Func<HurtBox, Vector3> push = null)
        {
            // Only the server deals damage. Clients return here, so a state that runs on both
            // applies each hit once.
            if (!NetworkServer.active) return;
            // Without a once set, a fresh set still stops a body with several hurt boxes in the
            // sphere from taking more than one hit per call.
            HashSet<HealthComponent> hit = once ?? new HashSet<HealthComponent>();
            foreach (HurtBox hurtBox in Enemies(center, radius))
            {
                HealthComponent hc = hurtBox.healthComponent;
                // Add returns false for a health component that is already in the set, so that
                // target is skipped.
                if (!hit.Add(hc)) continue;
                DamageInfo d = new DamageInfo
                {
                    attacker = gameObject, inflictor = gameObject,
                    damage = damageStat * coefficient * (multiplier != null ? multiplier(hc) : 1f), crit = RollCrit(), procCoefficient = 1f,
                    position = hurtBox.transform.position, force = push != null ? push(hurtBox) : Fwd * force,
                    damageType = new DamageTypeCombo(type, DamageTypeExtended.Generic, source)
                };
                hc.TakeDamage(d);
                // The hit is reported after TakeDamage with the same DamageInfo, so on-hit effects
                // see its crit roll, position and damage.
                GlobalEventManager.instance.OnHitEnemy(d, hc.gameObject);
                GlobalEventManager.instance.OnHitAll(d, hc.gameObject);
                EffectManager.SimpleImpactEffect(Fighter.HitEffect, d.position, Vector3.up, true);
            }
        }

        private IEnumerable<HurtBox> Enemies(Vector3 center, float radius)
        {
            // An angle filter of 180 degrees covers the whole sphere, so searchDirection limits
            // nothing. Only distance and team select the targets.
            BullseyeSearch search = new BullseyeSearch
            {
                viewer = characterBody, searchOrigin = center, searchDirection = Fwd,
                maxDistanceFilter = radius, maxAngleFilter = 180f, teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam())
            };
            search.RefreshCandidates();
            // This removes the caster's own object, so it is never its own target.
            search.FilterOutGameObject(gameObject);
            return search.GetResults();
        }
    }
}
