/*
 * Validates, verifies, installs and prunes game releases in a local cache laid out as
 * Games/<build> and Staging/<random>. Install drives the main path: it validates the manifest and
 * artifact, hashes the archive, checks every zip entry and the total size before writing, extracts
 * into a fresh staging folder, writes a three-line completion marker and moves the result into
 * Games. IsInstalled and CleanOldVersions both read that marker to decide whether a release folder
 * is complete. Path steps go through SafeChild, EnsurePlainDirectory or RejectLink so links and
 * escaping paths are refused. Progress runs from 0 to 0.2 while hashing and from 0.2 to 1 while
 * extracting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using IxdeVio.Updates;
using UnityEngine;
namespace Zenrarex.Launcher
{
    public static class PackageInstaller
    {
        /// <summary>
        /// Prefix checks in SafeChild and ContainsRunningGame ignore case, so a differently cased
        /// spelling of the same folder still counts as inside it.
        /// </summary>
        static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// Name of the completion marker in each finished release; its text comes from Marker and
        /// is read back by IsInstalled and IsOwnedCompletedRelease.
        /// </summary>
        const string CompleteFile = ".zenrarex-complete";
        /// <summary>
        /// Limits: the archive may be at most 8 GiB (2^33 bytes), the sum of declared entry sizes
        /// at most 16 GiB (2^34 bytes), and the zip at most 120000 entries.
        /// </summary>
        const long MaximumArchiveBytes = 8589934592L;
        const long MaximumExpandedBytes = 17179869184L;
        const int MaximumEntries = 120000;
        /// <summary>
        /// POSIX chmod, called only by SetExecutable when restoring permissions on macOS or Unix.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int chmod(string path, int mode);
        /// <summary>
        /// Deletes release folders under Games that are neither the current nor the previous build,
        /// and returns how many it removed. A folder goes only if its name is a 64-character hash,
        /// its marker and tree prove an owned complete release, and no running game executable lies
        /// inside it. runningExecutables can replace the process lookup; if it returns null,
        /// nothing is deleted. Failures accepted by MaintenanceFailure become warnings instead of
        /// exceptions, and one failing folder does not stop the others.
        /// </summary>
        public static int CleanOldVersions(string cache, InstalledGame current,
            Func<string[]> runningExecutables = null, Action<string> warning = null)
        {
            int removed = 0;
            try
            {
                // If the current release cannot be verified, all older builds are kept as they
                // are.
                if (!IsInstalled(cache, current))
                    return 0;
                string games = Path.Combine(cache, "Games");
                EnsurePlainDirectory(games);
                Func<string[]> runningProvider =
                    runningExecutables ?? RunningGameExecutables;
                // A snapshot taken once, used to skip busy folders before the costlier ownership
                // check.
                string[] requiredRunning = runningProvider();
                if (requiredRunning == null)
                    return 0;
                foreach (string path in Directory.GetDirectories(games))
                {
                    string name = Path.GetFileName(path);
                    // Folders renamed by Install to '<build>.incomplete-<guid>' fail IsHash and
                    // are never touched here.
                    if (!IsHash(name) || name == current.build ||
                        name == current.previousBuild)
                        continue;
                    try
                    {
                        if (ContainsRunningGame(path, requiredRunning) ||
                            !IsOwnedCompletedRelease(path, name))
                            continue;
                        // The process list is read again just before deletion, so a game started
                        // while the marker and tree were being checked still protects its folder.
                        string[] running = runningProvider();
                        if (running == null || ContainsRunningGame(path, running))
                            continue;
                        Directory.Delete(path, true);
                        removed++;
                    }
                    catch (Exception exception) when (MaintenanceFailure(exception))
                    {
                        // A failure on one folder only warns and moves on to the next.
                        if (warning != null)
                            warning("Alte Spielversion bleibt erhalten: " + exception.Message);
                    }
                }
            }
            catch (Exception exception) when (MaintenanceFailure(exception))
            {
                // Failures outside the per-folder loop, such as a link in the Games path or an
                // unreadable process path from the first snapshot, abandon the whole pass with a
                // warning.
                if (warning != null)
                    warning("Speicherbereinigung übersprungen: " + exception.Message);
            }
            return removed;
        }

        /// <summary>
        /// Decides whether a folder is a complete release in the expected layout. The marker must
        /// exist, be under 1024 bytes and hold exactly the build, a hash and a known executable.
        /// The top level may hold only the expected entries, and no entry anywhere in the tree may
        /// be a reparse point. Any failed check returns false, so the folder is kept.
        /// </summary>
        static bool IsOwnedCompletedRelease(string release, string build)
        {
            RejectLink(release);
            string marker = Path.Combine(release, CompleteFile);
            RejectLink(marker);
            if (!File.Exists(marker) || new FileInfo(marker).Length >= 1024L)
                return false;
            // Marker writes three newline-terminated lines, which ReadAllLines returns as exactly
            // three records with no trailing empty one.
            string[] records = File.ReadAllLines(marker);
            if (records.Length != 3 || records[0] != build || !IsHash(records[1]))
                return false;
            // The third record picks the layout; it must equal the expected executable for either
            // Mac or Windows.
            bool mac = records[2] == LauncherRelease.ExpectedExecutable(LauncherRelease.Mac);
            if (!mac && records[2] !=
                LauncherRelease.ExpectedExecutable(LauncherRelease.Windows))
                return false;
            // Allowed top-level names. An extra file or folder makes the release unowned, while a
            // missing entry other than the executable is tolerated.
            string[] required = mac
                ? new[] { CompleteFile, "Zenrarex.app" }
                : new[]
                {
                    CompleteFile, "Zenrarex.exe", "Zenrarex_Data",
                    "MonoBleedingEdge", "D3D12", "UnityCrashHandler64.exe",
                    "UnityPlayer.dll"
                };
            string executable = SafeChild(release, records[2]);
            RejectLink(executable);
            if (!File.Exists(executable))
                return false;
            var expected = new HashSet<string>(required, StringComparer.Ordinal);
            foreach (string entry in Directory.GetFileSystemEntries(release))
                if (!expected.Contains(Path.GetFileName(entry)))
                    return false;
            // Depth-first walk over the whole tree with an explicit stack, rejecting any reparse
            // point so a recursive delete never follows a link out of the release.
            var directories = new Stack<string>();
            directories.Push(release);
            while (directories.Count > 0)
                foreach (string entry in Directory.GetFileSystemEntries(directories.Pop()))
                {
                    FileAttributes attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        return false;
                    if ((attributes & FileAttributes.Directory) != 0)
                        directories.Push(entry);
                }
            return true;
        }

        /// <summary>
        /// True if any executable path lies inside release. The trailing separator keeps a folder
        /// 'abc' from matching an executable under 'abcd'. An empty path throws, because a game
        /// whose location is unknown could be in any folder.
        /// </summary>
        static bool ContainsRunningGame(string release, string[] executables)
        {
            string normalized = Path.GetFullPath(release)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string executable in executables)
            {
                if (string.IsNullOrEmpty(executable))
                    throw new IOException(
                        "Ein laufender Spielprozess konnte nicht zugeordnet werden.");
                if (Path.GetFullPath(executable).StartsWith(
                    normalized, PathComparison))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Lists the full paths of running processes named Zenrarex. A process that exits mid-query
        /// raises InvalidOperationException and is skipped. A live one with an unreadable path
        /// throws IOException, and other exceptions from MainModule also escape, so callers treat
        /// the state as unknown.
        /// </summary>
        static string[] RunningGameExecutables()
        {
            var result = new List<string>();
            foreach (Process process in Process.GetProcessesByName("Zenrarex"))
                using (process)
                {
                    try
                    {
                        if (process.HasExited)
                            continue;
                        string executable = process.MainModule?.FileName;
                        if (string.IsNullOrEmpty(executable))
                            throw new IOException(
                                "Spielprozess ist noch aktiv, sein Pfad ist nicht lesbar.");
                        result.Add(executable);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            return result.ToArray();
        }
        /// <summary>
        /// Exception filter for cleanup: file-system, access, platform and argument errors become
        /// warnings, while anything else, such as cancellation, still propagates.
        /// </summary>
        static bool MaintenanceFailure(Exception error)
        {
            return error is IOException || error is InvalidDataException ||
                error is UnauthorizedAccessException || error is Win32Exception ||
                error is ArgumentException || error is System.Security.SecurityException ||
                error is NotSupportedException;
        }
        /// <summary>
        /// Rejects a manifest unless its schema, product, channel, build hash and version
        /// (non-blank, at most 80 characters) match. Each artifact must be non-null, have a
        /// distinct known platform and pass ValidateArtifact, and the requested platform must be
        /// among them. minLauncherVersion is checked here only for a parseable format.
        /// </summary>
        public static void ValidateManifest(ReleaseManifest manifest, string platform)
        {
            if (manifest == null || manifest.schemaVersion != 1 ||
                manifest.productId != LauncherRelease.ProductId ||
                manifest.channel != LauncherRelease.Channel ||
                !IsHash(manifest.build) || string.IsNullOrWhiteSpace(manifest.version) ||
                manifest.version.Length > 80 || manifest.artifacts == null)
                throw new InvalidDataException("Der Downloadserver meldet keine gültige Spielversion.");
            if (!string.IsNullOrEmpty(manifest.minLauncherVersion))
            {
                Version minimum;
                if (!Version.TryParse(manifest.minLauncherVersion, out minimum))
                    throw new InvalidDataException("Die erforderliche Launcher-Version ist ungültig.");
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReleaseArtifact item in manifest.artifacts)
            {
                // Add returns false for a repeated platform, so two Windows entries fail; a null
                // platform is counted as the empty string.
                if (item == null || !seen.Add(item.platform ?? "") ||
                    LauncherRelease.ExpectedExecutable(item.platform) == null)
                    throw new InvalidDataException("Die Plattformliste des Downloads ist ungültig.");
                ValidateArtifact(item);
            }
            if (!seen.Contains(platform))
                throw new InvalidDataException("Für dieses Betriebssystem ist noch kein Download verfügbar.");
        }
        /// <summary>
        /// Checks the size (1 byte up to 8 GiB), the lowercase hash, the archive root 'Zenrarex'
        /// and the executable expected for the platform. The URL must be absolute https on an
        /// accepted download host, with no user info or fragment and a path under /downloads/. Its
        /// port must equal expectedServer's, which is 443 because that https URI has no explicit
        /// port.
        /// </summary>
        public static void ValidateArtifact(ReleaseArtifact artifact)
        {
            Uri expectedServer = new Uri("https://game-downloads.example/downloads/testing/latest.json");
            Uri url;
            if (artifact == null || artifact.bytes <= 0L || artifact.bytes > MaximumArchiveBytes ||
                !IsHash(artifact.sha256) || artifact.archiveRoot != "Zenrarex" ||
                artifact.executable != LauncherRelease.ExpectedExecutable(artifact.platform) ||
                !Uri.TryCreate(artifact.url, UriKind.Absolute, out url) ||
                url.Scheme != Uri.UriSchemeHttps ||
                !LauncherUpdateCore.IsDownloadHost(url.Host) ||
                url.Port != expectedServer.Port ||
                !string.IsNullOrEmpty(url.UserInfo) ||
                !string.IsNullOrEmpty(url.Fragment) ||
                !url.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
                throw new InvalidDataException("Die Angaben zum Spielpaket sind ungültig.");
        }
        /// <summary>
        /// Installs an archive as Games/&lt;build&gt; and returns that folder. The order is fixed:
        /// validate, hash, return early if this exact package is already installed, extract into
        /// fresh staging, check the executable, set Mac permissions, write the marker, then move
        /// into place. Because the marker is written before the move, the release appears under
        /// Games already complete. Staging is deleted whether the install succeeds, fails or is
        /// cancelled.
        /// </summary>
        public static string Install(string archive, string cache, ReleaseManifest manifest,
            ReleaseArtifact artifact, CancellationToken cancellation, Action<float, string> progress)
        {
            if (artifact == null)
                throw new InvalidDataException("Die Angaben zum Spielpaket fehlen.");
            ValidateManifest(manifest, artifact.platform);
            ValidateArtifact(artifact);
            string gamesPath = Path.Combine(cache, "Games");
            // A new GUID per call keeps repeated or concurrent installs from sharing a staging
            // folder.
            string staging = Path.Combine(cache, "Staging", Guid.NewGuid().ToString("N"));
            EnsurePlainDirectory(cache);
            EnsurePlainDirectory(gamesPath);
            EnsurePlainDirectory(Path.Combine(cache, "Staging"));
            string target = Path.Combine(gamesPath, manifest.build);
            try
            {
                // The hash is checked before anything is extracted, so a corrupt or partial
                // download never reaches disk as files.
                VerifyArchive(archive, artifact, cancellation, progress);
                cancellation.ThrowIfCancellationRequested();
                var marked = new InstalledGame {
                    version = manifest.version, build = manifest.build,
                    platform = artifact.platform, executable = artifact.executable,
                    packageSha256 = artifact.sha256 };
                // The same build with the same package hash is already verified in place, so it is
                // reused without extracting.
                if (IsInstalled(cache, marked))
                    return target;
                EnsurePlainDirectory(staging);
                Extract(archive, staging, artifact.archiveRoot, cancellation, progress);
                // Entries keep their archiveRoot prefix, so the release lands at
                // staging/archiveRoot.
                string extracted = Path.Combine(staging, artifact.archiveRoot);
                string executablePath = SafeChild(extracted, artifact.executable);
                if (!File.Exists(executablePath))
                    throw new InvalidDataException("Im Spielpaket fehlt die Startdatei.");
                RejectLink(executablePath);
                if (artifact.platform == LauncherRelease.Mac)
                    RestoreMacPermissions(extracted, executablePath);
                File.WriteAllText(Path.Combine(extracted, CompleteFile), Marker(marked));
                cancellation.ThrowIfCancellationRequested();
                // An existing but unverified target is renamed aside rather than deleted, which
                // frees the build name for the move below.
                if (Directory.Exists(target)) {
                    RejectLink(target);
                    Directory.Move(target, target + ".incomplete-" +
                        Guid.NewGuid().ToString("N"));
                }
                Directory.Move(extracted, target);
                if (progress != null) progress(1f, "Installation vollständig");
                return target;
            }
            finally { DeleteStaging(staging); }
        }
        public static void PrepareCache(string cache)
        {
            EnsurePlainDirectory(cache);
            EnsurePlainDirectory(Path.Combine(cache, "Games"));
            EnsurePlainDirectory(Path.Combine(cache, "Staging"));
        }
        /// <summary>
        /// Compares the file length with artifact.bytes first, then streams the file through
        /// SHA-256 in 1 MiB blocks and checks cancellation after each block. Progress covers 0 to
        /// 0.2, so after 300 MB of a 600 MB archive it reports 0.1. The lowercase hex digest is
        /// compared case-insensitively with artifact.sha256, and a mismatch throws
        /// CryptographicException.
        /// </summary>
        public static void VerifyArchive(string archive, ReleaseArtifact artifact,
            CancellationToken cancellation, Action<float, string> progress)
        {
            RejectLink(archive);
            if (new FileInfo(archive).Length != artifact.bytes)
                throw new InvalidDataException("Der Download ist unvollständig. Bitte erneut versuchen.");
            using (FileStream stream = File.OpenRead(archive))
            using (SHA256 digest = SHA256.Create())
            {
                byte[] buffer = new byte[1024 * 1024];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    digest.TransformBlock(buffer, 0, read, buffer, 0);
                    if (progress != null)
                        progress(0.2f * stream.Position / artifact.bytes,
                            "Download wird geprüft");
                }
                digest.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                string actual = BitConverter.ToString(digest.Hash).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, artifact.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("Die Prüfsumme stimmt nicht. Das Paket wird nicht installiert.");
            }
        }
        /// <summary>
        /// Extracts in two passes. The first pass checks the entry count, validates each name,
        /// rejects duplicates regardless of case and sums declared sizes against the 16 GiB limit
        /// before any file is written; checked arithmetic turns an overflowing sum into
        /// OverflowException. The second pass writes each entry and fails if the streamed bytes
        /// exceed or fall short of the declared length, so a false header cannot exceed the budget
        /// already checked.
        /// </summary>
        public static void Extract(string archive, string staging, string archiveRoot,
            CancellationToken cancellation, Action<float, string> progress)
        {
            using (ZipArchive zip = ZipFile.OpenRead(archive))
            {
                if (zip.Entries.Count <= 0 || zip.Entries.Count > MaximumEntries)
                    throw new InvalidDataException("Ungültige Paketgröße.");
                long allocated = 0L;
                // Case-insensitive, because 'a.txt' and 'A.txt' would be the same file on a
                // case-insensitive disk.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ValidateEntry(entry, archiveRoot);
                    string name = entry.FullName.TrimEnd('/');
                    if (!names.Add(name))
                        throw new InvalidDataException("Das Paket enthält doppelte Dateipfade.");
                    allocated = checked(allocated + entry.Length);
                    if (allocated > MaximumExpandedBytes)
                        throw new InvalidDataException("Das entpackte Paket ist zu groß.");
                }
                long written = 0L;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    string destination = SafeChild(staging, entry.FullName.TrimEnd('/'));
                    // Entries ending in '/' are directories and only create the folder.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        EnsurePlainDirectory(destination);
                        continue;
                    }
                    EnsurePlainDirectory(Path.GetDirectoryName(destination));
                    // The target is opened with CreateNew, which fails if the file already exists,
                    // so nothing already in staging is overwritten.
                    using (Stream source = entry.Open())
                    using (FileStream target = new FileStream(
                        destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        int length;
                        long copied = 0L;
                        while ((length = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            copied += length;
                            if (copied > entry.Length)
                                throw new InvalidDataException(
                                    "Eine Paketdatei hat eine ungültige Länge.");
                            target.Write(buffer, 0, length);
                            written += length;
                            // Maps bytes written onto 0.2 to 1 of the declared total, so halfway
                            // reports 0.6; Math.Max avoids dividing by zero when every entry is
                            // empty.
                            if (progress != null)
                                progress(0.2f + 0.8f * written / Math.Max(1L, allocated),
                                    "Spieldateien werden installiert");
                        }
                        if (copied != entry.Length)
                            throw new InvalidDataException(
                                "Eine Paketdatei ist unvollständig.");
                    }
                }
            }
        }
        /// <summary>
        /// Accepts only entries under archiveRoot/. With root 'Zenrarex', the names 'Zenrarex/' and
        /// 'Zenrarex/Data/a.bin' pass, while 'Zenrarex', 'Other/a' and '/Zenrarex/a' are rejected.
        /// Each segment must be non-empty, must not be '.' or '..', must not end in a dot or space,
        /// and must not contain the listed forbidden characters or control codes.
        /// </summary>
        internal static void ValidateEntry(ZipArchiveEntry entry, string archiveRoot)
        {
            string name = entry.FullName;
            bool firstPartyRoot = name == archiveRoot + "/" ||
                name.StartsWith(archiveRoot + "/", StringComparison.Ordinal);
            if (string.IsNullOrEmpty(name) || name.Length > 1024 || name.IndexOf('\\') >= 0 ||
                name.StartsWith("/", StringComparison.Ordinal) || !firstPartyRoot)
                throw new InvalidDataException("Das Paket enthält einen unerlaubten Dateipfad.");
            string[] parts = name.TrimEnd('/').Split('/');
            foreach (string part in parts)
            {
                if (string.IsNullOrEmpty(part) || part == "." || part == ".." ||
                    part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.IndexOfAny(new[] { ':', '\0', '<', '>', '"', '|', '?', '*' }) >= 0)
                    throw new InvalidDataException("Das Paket enthält einen unerlaubten Dateinamen.");
                foreach (char character in part)
                    if (char.IsControl(character))
                        throw new InvalidDataException("Ungültiger Dateiname im Paket.");
                // Reserved device names are tested on the part before the first dot, so 'com1.txt'
                // is rejected as COM1 while 'COM10' and 'CONSOLE' pass.
                string upper = part.Split(new[] { '.' }, 2)[0].ToUpperInvariant();
                if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL" ||
                    (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) ||
                    upper.StartsWith("LPT", StringComparison.Ordinal)) &&
                    upper[3] >= '0' && upper[3] <= '9'))
                    throw new InvalidDataException("Reservierter Dateiname im Paket.");
            }
            // The high 16 bits hold a Unix st_mode when one was stored. Only regular files
            // (0x8000), directories (0x4000) or no type (0) are allowed. Bit 0x400 is the Windows
            // reparse-point attribute.
            int unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
            bool reparsePoint = (entry.ExternalAttributes & 0x400) != 0;
            if (reparsePoint || (unixMode != 0 && unixMode != 0x8000 && unixMode != 0x4000))
                throw new InvalidDataException("Verknüpfungen und Spezialdateien werden im Spielpaket nicht unterstützt.");
        }
        /// <summary>
        /// True only if state is well formed and Games/&lt;build&gt; holds the executable plus a
        /// marker under 1024 bytes whose text equals Marker(state) exactly, so a different package
        /// hash or executable counts as not installed. A link or escaping path throws
        /// InvalidDataException out of this method, while IOException and access failures return
        /// false.
        /// </summary>
        public static bool IsInstalled(string cache, InstalledGame state)
        {
            if (state == null || state.schemaVersion != 1 || !IsHash(state.build) ||
                !IsHash(state.packageSha256) ||
                LauncherRelease.ExpectedExecutable(state.platform) == null ||
                state.executable != LauncherRelease.ExpectedExecutable(state.platform)) return false;
            try
            {
                string release = Path.Combine(cache, "Games", state.build);
                RejectLink(release);
                string executable = SafeChild(release, state.executable);
                RejectLink(executable);
                string marker = Path.Combine(release, CompleteFile);
                RejectLink(marker);
                return File.Exists(executable) && File.Exists(marker) &&
                    new FileInfo(marker).Length < 1024L &&
                    File.ReadAllText(marker) == Marker(state);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        static string Marker(InstalledGame state) {
            return state.build + "\n" + state.packageSha256 + "\n" + state.executable + "\n"; }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, so an uppercase digest is rejected.
        /// </summary>
        public static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char character in value)
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) return false;
            return true;
        }
        /// <summary>
        /// Resolves a '/'-separated relative path beneath parent and throws if the result leaves
        /// it. 'Zenrarex/a.exe' stays inside, while '../x' resolves outside and throws. The
        /// trailing separator on the parent keeps a sibling such as 'Games2' from passing a prefix
        /// test against 'Games'.
        /// </summary>
        public static string SafeChild(string parent, string relative)
        {
            string normalizedParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            string child = Path.GetFullPath(Path.Combine(normalizedParent,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!child.StartsWith(normalizedParent, PathComparison))
                throw new InvalidDataException("Ein Paketpfad verlässt den Installationsordner.");
            return child;
        }
        /// <summary>
        /// Creates the path if it is missing, then checks it and every ancestor up to the root, so
        /// a link anywhere above the cache is refused.
        /// </summary>
        static void EnsurePlainDirectory(string path)
        {
            if (Directory.Exists(path)) RejectLink(path);
            else Directory.CreateDirectory(path);
            for (DirectoryInfo directory = new DirectoryInfo(path); directory != null; directory = directory.Parent)
                RejectLink(directory.FullName);
        }
        /// <summary>
        /// Paths that do not exist pass, which lets callers check a location before creating it.
        /// </summary>
        static void RejectLink(string path)
        {
            if ((File.Exists(path) || Directory.Exists(path)) &&
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Verknüpfungen sind im Installationspfad nicht erlaubt.");
        }
        /// <summary>
        /// Writes contents to a uniquely named temporary file and forces it to disk before swapping
        /// it in. File.Replace keeps the old contents as path.backup, and File.Move places the file
        /// when none exists yet. The finally removes the temporary only if the swap did not consume
        /// it.
        /// </summary>
        public static void WriteAtomic(string path, string contents)
        {
            string temporary = path + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(contents);
                    writer.Flush();
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    RejectLink(path);
                    File.Replace(temporary, path, path + ".backup");
                }
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        static void RestoreMacPermissions(string extracted, string executable)
        {
            // Only the executable and bundled libraries become executable;
            // plain resource folders must not become +x.
            if (Environment.OSVersion.Platform != PlatformID.MacOSX &&
                Environment.OSVersion.Platform != PlatformID.Unix) return;
            // Does nothing outside macOS or Unix, as the check above returns first.
            SetExecutable(executable);
            foreach (string file in Directory.GetFiles(
                Path.Combine(extracted, "Zenrarex.app", "Contents"), "*", SearchOption.AllDirectories))
            {
                // Path relative to extracted with '/' separators, e.g.
                // 'Zenrarex.app/Contents/Frameworks/lib.dylib', which matches by folder prefix and
                // extension.
                string relative = file.Substring(extracted.Length + 1).Replace('\\', '/');
                if ((relative.StartsWith("Zenrarex.app/Contents/Frameworks/",
                        StringComparison.Ordinal) ||
                    relative.StartsWith("Zenrarex.app/Contents/PlugIns/",
                        StringComparison.Ordinal)) &&
                    (relative.EndsWith(".dylib", StringComparison.Ordinal) ||
                     relative.EndsWith(".bundle", StringComparison.Ordinal)))
                    SetExecutable(file);
            }
        }
        /// <summary>
        /// 0x1ED is octal 755: owner read, write and execute, and read and execute for group and
        /// others. A nonzero result from chmod means failure.
        /// </summary>
        static void SetExecutable(string file)
        {
            if (chmod(file, 0x1ed) != 0)
                throw new IOException("Die Mac-Startdatei konnte nicht ausführbar gemacht werden.");
        }
        /// <summary>
        /// Errors are swallowed so a failed cleanup never replaces the exception Install is already
        /// throwing.
        /// </summary>
        static void DeleteStaging(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
