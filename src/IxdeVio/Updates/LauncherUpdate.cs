/*
 * Defines serializable records for launcher self-updates: a manifest listing per-platform
 * artifacts with URL, SHA-256, archive root, executable and byte size, a snapshot of an installed
 * launcher with its running process ids, an update job holding target paths and previous hashes, a
 * status record, and an acknowledgement carrying a process id. They are plain public-field classes
 * with no behavior. The only other type is an IOException subclass for update-location failures,
 * which takes a message and an optional cause.
 */
using System;
using System.IO;

namespace IxdeVio.Updates
{
public sealed class LauncherUpdateLocationException : IOException { public LauncherUpdateLocationException(string message, Exception cause = null) : base(message, cause) { } }
[Serializable]
public sealed class LauncherUpdateManifest
{
    public int schemaVersion;
    public string productId;
    public string version;
    public LauncherUpdateArtifact[] artifacts;
}
[Serializable]
public sealed class LauncherUpdateArtifact
{
    public string platform;
    public string url;
    public string sha256;
    public string archiveRoot;
    public string executable;
    public long bytes;
}
[Serializable]
public sealed class LauncherInstallation
{
    public string platform;
    public string root;
    public string executable;
    public string version;
    public bool isRunning;
    public int[] processIds;
}
[Serializable]
public sealed class LauncherUpdateJob
{
    /// <summary>
    /// A freshly constructed job carries schema version 1 before any field is assigned.
    /// </summary>
    public int schemaVersion = 1;
    public string id;
    public string jobPath;
    public string platform;
    public string version;
    public string targetRoot;
    public string targetExecutable;
    public string previousExecutableSha256;
    public string previousManagedSha256;
    public string manifestSha256;
    public string artifactSha256;
    public string createdUtc;
}
[Serializable]
public sealed class LauncherUpdateStatus
{
    public string state;
    public string message;
    public string updatedUtc;
}
[Serializable]
public sealed class LauncherUpdateAcknowledgement
{
    public string id;
    public string executable;
    public string version;
    public int processId;
}
}
