using System;
using System.Text.RegularExpressions;

namespace Zenrarex.Launcher
{
  /// <summary>
  /// Failure details for the launcher's screen: one line, with the user's home folder in paths
  /// shown as "~".
  /// </summary>
  public static class LauncherDiagnostics
  {
    public static string Safe(Exception exception)
    {
      return exception.GetType().Name + ": " + SafeMessage(exception);
    }

    public static string SafeMessage(Exception exception)
    {
      string message = Regex.Replace(exception.Message, "\\s*[\\r\\n]+\\s*", " ").Trim();
      string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      return string.IsNullOrEmpty(home) ? message : message.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
    }
  }
}
