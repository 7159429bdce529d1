// Stand-in for Unity's player loop (stand-in only): one call runs one frame; also the scene-change cleanup.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class StandInLoop
    {
        /// <summary>Raised once per fixed step, after every FixedUpdate.</summary>
        public static event Action PhysicsStep;

        /// <summary>One frame: time advances; fixed steps (FixedUpdate, PhysicsStep) until fixed time catches up; Start for new behaviours; Update; coroutines; LateUpdate; camera rendering; OnGUI; pending destroys.</summary>
        public static void RunFrame(float deltaTime = 0.04f)
        {
            Time.BeginFrame(deltaTime);
            AsyncGPUReadback.PumpRequests();
            DrawLog.BeginFrame();

            PlayerLoop.RunStarts();
            while (Time.fixedTimeExact + Time.fixedDeltaTime <= Time.timeExact + 1e-7)
            {
                Time.BeginFixedStep();
                try
                {
                    PlayerLoop.RunStarts();
                    PlayerLoop.Send("FixedUpdate");
                    try
                    {
                        PhysicsStep?.Invoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                finally
                {
                    Time.EndFixedStep();
                }
            }

            PlayerLoop.RunStarts();
            PlayerLoop.Send("Update");
            Coroutines.Run();
            PlayerLoop.Send("LateUpdate");

            Camera.RenderAll();

            GUI.BeginFrame();
            PlayerLoop.Send("OnGUI");
            GUI.EndFrame();

            Object.RunPendingDestroys();
        }

        /// <summary>Scene change: destroys every GameObject not kept with DontDestroyOnLoad, after the due pending destroys.</summary>
        public static void DestroySceneObjects()
        {
            Object.RunPendingDestroys();
            foreach (GameObject go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keptOnLoad) Object.DestroyImmediate(go);
        }
    }
}
