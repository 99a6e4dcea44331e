// Stand-in for the game's run: the live objects and the fixed-step loop (0.02 s) that Unity drives.
// The example and the tests spawn bodies and step time through it.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;

namespace Stubs
{
    public static class Host
    {
        public static readonly List<GameObject> Live = new List<GameObject>();

        // One fixed step: Start once, then FixedUpdate, on every component of every live object.
        public static void Step()
        {
            foreach (GameObject g in Live.ToArray())
                foreach (Component c in g.components.ToArray())
                {
                    if (!c.started) { c.started = true; c.Call("Start"); }
                    c.Call("FixedUpdate");
                }
        }

        public static void Run(float seconds) { for (int i = 0; i < Math.Round(seconds / Time.fixedDeltaTime); i++) Step(); }

        // Steps until every state machine of the body is back in its main state; returns the seconds taken.
        public static float RunToMain(CharacterBody body, float maxSeconds = 10f)
        {
            int steps = 0;
            while (steps * Time.fixedDeltaTime < maxSeconds && !body.gameObject.components.TrueForAll(c => !(c is EntityStateMachine m) || m.IsInMainState())) { Step(); steps++; }
            return steps * Time.fixedDeltaTime;
        }

        // Spawns a live body of the prefab at the position, facing and aiming along forward, on the team.
        public static CharacterBody Spawn(GameObject prefab, Vector3 position, Vector3 forward, TeamIndex team)
        {
            GameObject g = UnityEngine.Object.Instantiate(prefab);
            g.transform.position = position;
            g.GetComponent<CharacterDirection>().forward = forward;
            g.GetComponent<InputBankTest>().aimDirection = forward;
            g.GetComponent<TeamComponent>().teamIndex = team;
            return g.GetComponent<CharacterBody>();
        }
    }
}
