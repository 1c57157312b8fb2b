/*
 * Sets a FishNet TimeManager to 60 ticks per second with physics stepped by the TimeManager.
 * Through reflection on private fields, it turns off tick dropping and caps ticks per frame at 15.
 * A null manager is ignored.
 */
using System;
using System.Reflection;
using FishNet.Managing.Timing;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    // Timing: 60 Hz ticks; no tick-drop.
    public static class PracticeNetworkTiming
    {
        public static void ApplyMatchTiming(TimeManager time)
        {
            if (time == null)
            {
                return;
            }

            time.SetTickRate(60);
            time.SetPhysicsMode(PhysicsMode.TimeManager);
            Type t = time.GetType();
            t.GetField("_allowTickDropping", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(time, false);
            t.GetField("_maximumFrameTicks", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(time, (byte)15);
        }
    }
}
