// Stand-in for the Unity engine's clock and player loop, which cannot run here. The host (the
// example, or a test) calls StandInPlayerLoop.RunFrame once per frame: it advances the clock and
// calls Update on each live MonoBehaviour, as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class StandInPlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.realtimeSinceStartup += deltaTime;
            Behaviours.RemoveAll(behaviour => behaviour == null);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour != null && behaviour.enabled)
                {
                    Send(behaviour, "Update");
                }
            }
        }

        /// <summary>Calls the behaviour's own message method by name, when it has one. An exception is
        /// logged and does not stop the frame, as in the engine.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo? method = behaviour.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Out.WriteLine("[Error  :Unity] " + message + " threw " + ex.InnerException);
            }
        }
    }
}
