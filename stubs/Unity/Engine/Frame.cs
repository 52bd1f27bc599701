// Stand-in-only frame loop: Begin/Update/LateUpdate drive time, input, scene loads, script messages and destroys.
using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Frame
    {
        private static bool focused = true;

        // Window focus: a change sends OnApplicationFocus, and OnApplicationPause when not set to run in background.
        public static bool Focused
        {
            get => focused;
            set
            {
                if (focused == value) return;
                focused = value;
                bool pause = !Application.runInBackground;
                foreach (var mb in Behaviours())
                {
                    Messages.Send(mb, "OnApplicationFocus", typeof(bool), value);
                    if (pause) Messages.Send(mb, "OnApplicationPause", typeof(bool), !value);
                }
            }
        }
        public static volatile bool QuitRequested;
        public static string GameFolder = Environment.CurrentDirectory;
        public static bool Started { get; private set; }

        public static void Begin(float dt)
        {
            Started = true;
            Time.Advance(dt);
            InputFeed.NextFrame();
            Scenes.LoadPending();
            foreach (var mb in Behaviours())
                if (!mb.started && mb.isActiveAndEnabled) mb.RunStart();
        }

        /// <summary>
        /// Only Start, Update and LateUpdate are sent by this loop; Unity's player loop also sends
        /// FixedUpdate on its fixed timestep.
        /// </summary>
        public static void Update()
        {
            Send("Update");
            Coroutine.AdvanceAll();
        }

        public static void LateUpdate()
        {
            Send("LateUpdate");
            Object.FlushDestroys();
        }


        private static void Send(string message)
        {
            foreach (var mb in Behaviours())
            {
                if (!mb.isActiveAndEnabled) continue;
                if (!mb.started) mb.RunStart();
                if (mb.isActiveAndEnabled && Messages.Has(mb, message)) Messages.Send(mb, message);
            }
        }

        private static System.Collections.Generic.IEnumerable<MonoBehaviour> Behaviours()
        {
            foreach (var o in Object.All.ToArray())
                if (o is MonoBehaviour mb && !mb.collected && mb.gameObject is not null && mb.gameObject.Live) yield return mb;
        }
    }
}
