// Stands in for the Unity player: finds <Name>_Data beside its own executable, loads
// Managed/Assembly-CSharp.dll, calls its [RuntimeInitializeOnLoadMethod] methods (BeforeSceneLoad,
// then AfterSceneLoad) and runs the frame loop until the game code quits.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

Console.InputEncoding = Console.OutputEncoding = new UTF8Encoding(false);
string executable = Environment.ProcessPath;
string data = Path.Combine(Path.GetDirectoryName(executable), Path.GetFileNameWithoutExtension(executable) + "_Data");
StandInPlayer.Open(data);
Assembly game = Assembly.LoadFrom(Path.Combine(data, "Managed", "Assembly-CSharp.dll"));
MethodInfo[] methods = game.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).ToArray();
foreach (RuntimeInitializeLoadType stage in new[] { RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
    foreach (MethodInfo method in methods.Where(method => method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == stage))
        try { method.Invoke(null, null); }
        catch (TargetInvocationException exception) { UnityEngine.Debug.LogException(exception.InnerException); }
return StandInPlayer.Run();
