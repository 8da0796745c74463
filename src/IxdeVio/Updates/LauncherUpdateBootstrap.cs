/*
 * Turns a player started with the apply-update flag into an update runner. Before the first scene
 * loads, a persistent object is created. Its Awake starts LauncherUpdateCore.ApplyUpdate on a pool
 * task, passing the job from the command line and a 120-second limit. Update then polls that task
 * each frame and quits with exit code 0 on success, or 1 on a fault or a cancellation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace IxdeVio.Updates
{
    public sealed class LauncherUpdateBootstrap : MonoBehaviour
    {
        public static bool IsApplyMode => Environment.GetCommandLineArgs().Contains("-launcher-apply-update");

        private Task update;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (!IsApplyMode) return;
            GameObject go = new GameObject("IXDEVIO · Launcher Update");
            DontDestroyOnLoad(go);
            go.AddComponent<LauncherUpdateBootstrap>();
        }

        private void Awake()
        {
            // Keeps frames running while the window is unfocused so Update keeps polling, and the
            // low frame rate keeps that polling cheap.
            Application.runInBackground = true;
            Application.targetFrameRate = 15;
            try
            {
                string job = LauncherUpdateCore.CommandLineValue("-launcher-apply-update");
                // A missing job value lands in the catch below, which exits with code 1.
                if (job == null) throw new InvalidOperationException("Missing launcher update job.");
                update = Task.Run(() => LauncherUpdateCore.ApplyUpdate(job, TimeSpan.FromSeconds(120), CancellationToken.None));
            }
            catch (Exception caught)
            {
                Debug.LogException(caught);
                Application.Quit(1);
            }
        }

        private void Update()
        {
            if (update == null || !update.IsCompleted) return;
            if (update.IsFaulted) Debug.LogException(update.Exception.GetBaseException());
            Application.Quit(update.IsFaulted || update.IsCanceled ? 1 : 0);
            // Clearing the task stops later frames from calling Quit again before the application
            // exits.
            update = null;
        }
    }
}
