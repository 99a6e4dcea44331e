/*
 * Ends the charge: on entry it plays the punch animation and cuts the authority's velocity, then
 * it returns to the main state after 0.4 s.
 */
using EntityStates;
using UnityEngine;
using Viltrumite;

namespace ConquestMod
{
    // brief recovery to standing, then back to main
    public class Advance3 : FState
    {
        private const float Dur = 0.4f;
        public override void OnEnter()
        {
            base.OnEnter();
            PlayFull("ChargePunch", Dur);
            if (isAuthority && characterMotor)
            {
                // Keeps 20% of the momentum, so a 26 m/s charge ends at 5.2 m/s horizontally.
                characterMotor.velocity *= 0.2f;
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= Dur)
            {
                outer.SetNextStateToMain();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Skill-priority interrupts can end the recovery early.
            return InterruptPriority.Skill;
        }
    }
}
