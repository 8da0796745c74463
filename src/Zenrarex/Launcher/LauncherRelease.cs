/*
 * Holds the serializable data shapes for a release manifest, its downloadable artifacts and the
 * locally installed game record, plus the launcher's fixed release constants and a per-platform
 * lookup of the expected executable path.
 */
using System;
using System.Security.Cryptography;

namespace Zenrarex.Launcher
{
  [Serializable]
  public sealed class ReleaseManifest
  {
    public int schemaVersion;
    public string productId;
    public string channel;
    public string version;
    public string build;
    public string launcherVersion;
    public string minLauncherVersion;
    public ReleaseArtifact[] artifacts;
  }

  [Serializable]
  public sealed class ReleaseArtifact
  {
    public string platform;
    public string url;
    public string sha256;
    /// <summary>
    /// Stored as long so package sizes above int's limit of about 2.1 billion bytes still fit.
    /// </summary>
    public long bytes;
    public string archiveRoot;
    public string executable;
  }

  [Serializable]
  public sealed class InstalledGame
  {
    /// <summary>
    /// New instances start at schema 1 through this initializer.
    /// </summary>
    public int schemaVersion = 1;
    public string version;
    public string build;
    public string platform;
    public string executable;
    public string packageSha256;
    public string previousBuild;
  }

  public static class LauncherRelease
  {
    public const string Version = "1.1.6";
    public const string ManifestUrl = "https://downloads.example/downloads/testing/latest.json";
    public const string ProductId = "zenrarex";
    public const string Channel = "testing";
    public const string Windows = "windows-x64";
    public const string Mac = "macos-universal";

    /// <summary>
    /// Matches only the two platform constants, using string == (ordinal, case-sensitive), so
    /// "Windows-x64" or null yields null.
    /// </summary>
    public static string ExpectedExecutable(string platform)
    {
      if (platform == Windows) return "Zenrarex.exe";
      // Points at the binary inside the app bundle, not the bundle folder itself.
      if (platform == Mac) return "Zenrarex.app/Contents/MacOS/Zenrarex";
      return null;
    }
  }
}
