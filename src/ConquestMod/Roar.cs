/*
 * Plays the roar animation and sounds. At 30% of the 0.8 s state it fires a one-time effect, then
 * the authority returns to the main state.
 */
using EntityStates;
using Viltrumite;

namespace ConquestMod
{
    // Opens No Mercy at the peak of the animation.
    public class Roar : FState
    {
        private const float Dur = 0.8f;
        private bool started;
        public override void OnEnter()
        {
            base.OnEnter();
            PlayFull("Roar", Dur);
            Vo("vo_roar");
            Sfx("sfx_roar", 1f);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The trigger time is 0.8 × 0.3 = 0.24 s. The started flag makes it fire only on the
            // first tick that reaches it.
            if (!started && fixedAge >= Dur * 0.3f)
            {
                started = true; // peak of the roar = visual sync
                // Only the server calls StartMercy, and only if the body has a Rage component.
                if (UnityEngine.Networking.NetworkServer.active)
                {
                    Rage r = GetComponent<Rage>();
                    if (r)
                    {
                        r.StartMercy();
                    }
                }
                // The shake runs on every instance that reaches the peak, not just the server.
                Shake(characterBody.corePosition, 1.5f, 0.4f, 30f);
            }
            if (isAuthority && fixedAge >= Dur)
            {
                outer.SetNextStateToMain();
            }
        }
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
