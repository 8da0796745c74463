// Stands in for the Unity engine's player loop. There are no scenes and no renderer: each frame
// sends Start, Update, the coroutines and OnGUI to the enabled components, and the labels that
// OnGUI draws are the screen, printed as text. Outside batch mode, standard input clicks them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        sealed class Routine { public MonoBehaviour owner; public Stack<IEnumerator> stack = new Stack<IEnumerator>(); public double resumeAt; }

        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<(Rect rect, string text)> Labels = new List<(Rect, string)>();
        internal static bool Clicking;
        internal static int? ExitCode;
        static readonly List<Routine> Routines = new List<Routine>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        static List<(Rect rect, string text)> screen = new List<(Rect, string)>();

        /// <summary>The build's &lt;Name&gt;_Data folder, for Resources; null outside a build.</summary>
        public static string DataPath { get; private set; }
        /// <summary>The texts on screen after the last frame.</summary>
        public static IReadOnlyList<string> ScreenTexts => screen.Select(label => label.text).ToList();

        /// <summary>Takes a build's data folder: its Resources and the product name from app.info.</summary>
        public static void Open(string dataPath)
        {
            DataPath = dataPath;
            string identity = Path.Combine(dataPath, "app.info");
            if (File.Exists(identity)) Application.productName = File.ReadAllLines(identity).ElementAtOrDefault(1) ?? "";
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var started = new Routine { owner = owner };
            started.stack.Push(routine);
            if (Step(started)) Routines.Add(started);
            return new Coroutine();
        }

        /// <summary>Runs the routine to its next yield: null waits a frame, WaitForSecondsRealtime its time, an IEnumerator runs nested. False once it ends.</summary>
        static bool Step(Routine routine)
        {
            if (routine.resumeAt > Clock.Elapsed.TotalSeconds) return true;
            while (true)
            {
                IEnumerator top = routine.stack.Peek();
                try { if (!top.MoveNext()) { routine.stack.Pop(); if (routine.stack.Count == 0) return false; continue; } }
                catch (Exception exception) { Debug.LogException(exception); return false; }
                if (top.Current is IEnumerator nested) { routine.stack.Push(nested); continue; }
                if (top.Current is WaitForSecondsRealtime wait) routine.resumeAt = Clock.Elapsed.TotalSeconds + wait.waitTime;
                return true;
            }
        }

        static IEnumerable<Behaviour> Live => Components.OfType<Behaviour>().Where(component => component.enabled).ToList();

        /// <summary>One frame: Start once (then OnApplicationFocus(true)), Update, the coroutines, OnGUI.</summary>
        public static void RunFrame()
        {
            foreach (Behaviour component in Live.Where(component => !component.started))
            {
                component.started = true;
                if (component.Send("Start") is IEnumerator routine) ((MonoBehaviour)component).StartCoroutine(routine);
                component.Send("OnApplicationFocus", true);
            }
            foreach (Behaviour component in Live) component.Send("Update");
            foreach (Routine routine in Routines.ToList())
                if (routine.owner.enabled && !Step(routine)) Routines.Remove(routine);
            Labels.Clear();
            foreach (Behaviour component in Live) component.Send("OnGUI");
            screen = Labels.ToList();
        }

        /// <summary>
        /// Runs frames at targetFrameRate until Application.Quit, then calls OnDestroy on every
        /// component and returns the exit code. The screen is printed when it changes, at most
        /// twice a second and once more at the end. Outside batch mode, standard input gives
        /// commands: "click &lt;caption&gt;", "wait &lt;text&gt;" and "quit".
        /// </summary>
        public static int Run()
        {
            if (!Application.isBatchMode) new Thread(() => { string line; while ((line = Console.ReadLine()) != null) Commands.Enqueue(line.Trim()); }) { IsBackground = true }.Start();
            string printed = ""; double printedAt = -1;
            while (ExitCode == null)
            {
                double frameStart = Clock.Elapsed.TotalSeconds;
                Commands.TryPeek(out string command);
                bool done = command != null && (command.StartsWith("click ", StringComparison.Ordinal) ? Clicking = Click(command.Substring(6))
                    : !command.StartsWith("wait ", StringComparison.Ordinal) || screen.Any(label => label.text.Contains(command.Substring(5))));
                if (done) Commands.TryDequeue(out _);
                if (command == "quit") Application.Quit();
                RunFrame();
                Clicking = false; Event.current.mousePosition = new Vector2(-1, -1);
                if (Clock.Elapsed.TotalSeconds - printedAt >= .5) { printed = Print(printed); printedAt = Clock.Elapsed.TotalSeconds; }
                double frame = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double rest = frameStart + frame - Clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            foreach (Component component in Components.ToList()) component.Send("OnDestroy");
            Print(printed);
            return ExitCode.Value;
        }

        /// <summary>Places the mouse on the centre of the label that reads exactly the caption, when one is on screen.</summary>
        static bool Click(string caption)
        {
            foreach ((Rect rect, string text) in screen)
                if (text == caption) { Event.current.mousePosition = rect.center; return true; }
            return false;
        }

        static string Print(string printed)
        {
            string texts = string.Join(Environment.NewLine, screen.Select(label => label.text));
            if (texts != printed) { Console.Out.WriteLine(texts + Environment.NewLine); Console.Out.Flush(); }
            return texts;
        }
    }
}
