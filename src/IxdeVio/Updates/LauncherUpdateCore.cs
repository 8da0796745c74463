/*
 * Prepares, applies and confirms a self-update of a desktop launcher on Windows and macOS, with
 * all state kept in a per-user cache folder. PrepareUpdate checks a manifest and a downloaded zip
 * against each other and against the installed launcher, then builds a fresh Jobs/<id> folder
 * holding a verified package copy, the extracted payload, release.xml and job.xml, whose stored
 * hashes pin the prepared state. LaunchApplyHelper starts the extracted new executable with the
 * job path. ApplyUpdate, running in that process, re-checks everything, waits for the old launcher
 * to exit and free a lock file, moves old files into a backup and new ones into place, starts the
 * final launcher and waits for ConfirmAppliedUpdate to write ack.xml, rolling back when the lock
 * can be held and no launcher runs. status.xml in the job folder reports progress between the
 * processes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace IxdeVio.Updates
{
    public static partial class LauncherUpdateCore
    {
        /// <summary>
        /// In this code only its port is read, in ValidateArtifact, where artifact URLs must use
        /// the same port; an https address with no explicit port gives 443.
        /// </summary>
        public const string ManifestUrl = "https://launcher-cdn.example/downloads/testing/launcher-branded-latest.json";
        /// <summary>
        /// Exact string match against two hosts, one a host name and one an IP literal; any other
        /// host fails every URL check below.
        /// </summary>
        public static bool IsDownloadHost(string host) { return host == "launcher-cdn.example" || host == "203.0.113.10"; }
        /// <summary>
        /// Converts a download address into the form used for fetching, or throws
        /// InvalidDataException.
        /// </summary>
        public static string DownloadUrl(string value)
        {
            Uri parsed;
            // The address must be absolute https on an accepted host and port 443, with no user
            // info, query or fragment, and its path must start with /downloads/; any one failure
            // throws.
            if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) || parsed.Scheme != Uri.UriSchemeHttps
                || !IsDownloadHost(parsed.Host) || parsed.Port != 443 || !String.IsNullOrEmpty(parsed.UserInfo)
                || !String.IsNullOrEmpty(parsed.Fragment) || !String.IsNullOrEmpty(parsed.Query)
                || !parsed.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
                throw new InvalidDataException("Ungültige Downloadadresse.");
            // Rewrites only the host, so an address given with the IP literal comes back with the
            // named host and the same scheme, port and path.
            return new UriBuilder(parsed) { Host = "launcher-cdn.example" }.Uri.AbsoluteUri;
        }
        /// <summary>
        /// ReadBuildIdentity requires the first line of a Windows build identity file to equal this
        /// value.
        /// </summary>
        public const string ProductId = "zenrarex-launcher";
        /// <summary>
        /// Platform keys are compared by exact equality with artifact.platform, job.platform and
        /// Platform.
        /// </summary>
        public const string Windows = "windows-x64";
        public const string Mac = "macos-universal";
        /// <summary>
        /// 64 KiB limit passed to ReadXml when release.xml is read back from a job folder.
        /// </summary>
        public const long MaximumManifestBytes = 64 * 1024;
        /// <summary>
        /// ValidateArtifact rejects artifacts whose declared byte size is above 512 MiB or below 1.
        /// </summary>
        public const long MaximumPackageBytes = 512L * 1024L * 1024L;
        const long MaximumExpandedBytes = 2L * 1024L * 1024L * 1024L;
        /// <summary>
        /// Top folder inside a current-format zip; on Windows it is also the process name
        /// RunningLaunchers searches for.
        /// </summary>
        const string ArchiveRoot = "PVP4EVERLauncher";
        /// <summary>
        /// Top folder of older packages; IsLegacy keys on it, and it switches both the expected
        /// executable and PackageEntries.
        /// </summary>
        const string LegacyArchiveRoot = "ZenrarexLauncher";
        /// <summary>
        /// Top-level names of a Windows install that ReplaceWindowsEntries swaps one by one between
        /// the install folder, the staging copy and the backup.
        /// </summary>
        static readonly string[] WindowsEntries = { "PVP4EVERLauncher.exe", "PVP4EVERLauncher_Data", "MonoBleedingEdge", "UnityPlayer.dll", "UnityCrashHandler64.exe", "D3D12" };
        /// <summary>
        /// Path comparisons are case-insensitive on every platform, so two paths differing only in
        /// letter case count as one.
        /// </summary>
        static readonly StringComparison Paths = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// Win32NT maps to Windows; other systems map to Mac only when the macOS system version
        /// plist exists, otherwise null, which GetLauncherCacheRoot turns into
        /// PlatformNotSupportedException.
        /// </summary>
        public static string Platform
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return File.Exists("/System/Library/CoreServices/SystemVersion.plist") ? Mac : null;
                return Windows;
            }
        }

        /// <summary>
        /// Root of every piece of update state (job folders, lock files, the installation
        /// registry); throws when the home folder is unknown or the platform is unsupported.
        /// </summary>
        public static string GetLauncherCacheRoot()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (String.IsNullOrEmpty(home)) throw new IOException("Der Benutzerordner ist nicht verfügbar.");
            if (Platform == Windows) return Path.Combine(home, "AppData", "LocalLow", "DRAVAFEN", "Zenrarex Launcher");
            if (Platform == Mac) return Path.Combine(home, "Library", "Application Support", "DRAVAFEN", "Zenrarex Launcher");
            throw new PlatformNotSupportedException("Launcher-Updates sind für Windows und macOS vorgesehen.");
        }
        /// <summary>
        /// Recomputed on each access, so every caller also inherits GetLauncherCacheRoot's
        /// exceptions.
        /// </summary>
        static string UpdatesRoot { get { return Path.Combine(GetLauncherCacheRoot(), "LauncherUpdates"); } }
        static string RegistryPath { get { return Path.Combine(GetLauncherCacheRoot(), "launcher-installation.xml"); } }
        /// <summary>
        /// Relative path, with forward slashes, from the archive root to the launcher executable;
        /// null for an unknown platform, which callers use to reject the platform.
        /// </summary>
        public static string ExpectedExecutable(string platform)
        {
            if (platform == Windows) return "PVP4EVERLauncher.exe";
            if (platform == Mac) return "PVP4EVERLauncher.app/Contents/MacOS/PVP4EVER Launcher";
            return null;
        }
        static string LegacyExecutable(string platform)
        {
            if (platform == Windows) return "ZenrarexLauncher.exe";
            if (platform == Mac) return "ZenrarexLauncher.app/Contents/MacOS/Zenrarex Launcher";
            return null;
        }
        static bool IsLegacy(LauncherUpdateArtifact artifact) { return artifact.archiveRoot == LegacyArchiveRoot; }
        /// <summary>
        /// For legacy artifacts each name containing the current archive root gets the legacy root
        /// instead, so the executable and its data folder are renamed while names without it pass
        /// through.
        /// </summary>
        static string[] PackageEntries(LauncherUpdateArtifact artifact)
        {
            return IsLegacy(artifact)
                ? WindowsEntries.Select(name => name.Replace(ArchiveRoot, LegacyArchiveRoot)).ToArray()
                : WindowsEntries;
        }
        /// <summary>
        /// Example: an executable named X.exe gives the data folder name X_Data.
        /// </summary>
        static string WindowsData(string executable) { return Path.GetFileNameWithoutExtension(executable) + "_Data"; }
        /// <summary>
        /// The candidate must parse; a current value that does not parse counts as older.
        /// Comparison is numeric per component, so 1.2.10 is newer than 1.2.9.
        /// </summary>
        public static bool IsNewer(string candidate, string current) { Version a, b; return Version.TryParse(candidate, out a) && (!Version.TryParse(current, out b) || a > b); }

        /// <summary>
        /// Rejects anything other than schema 1 with this product id, a parseable version of at
        /// most 32 characters and one or two artifacts; each artifact must pass ValidateArtifact,
        /// platforms must be distinct, and the requested platform must be present.
        /// </summary>
        public static void ValidateManifest(LauncherUpdateManifest manifest, string platform)
        {
            Version version;
            if (manifest == null || manifest.schemaVersion != 1 || manifest.productId != ProductId || !Version.TryParse(manifest.version, out version)
                || manifest.version.Length > 32 || manifest.artifacts == null || manifest.artifacts.Length < 1 || manifest.artifacts.Length > 2)
                throw new InvalidDataException("Der Server meldet keine gültige Launcher-Version.");
            // Ordinal set, so a second artifact with the same platform string throws.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var artifact in manifest.artifacts)
            {
                ValidateArtifact(artifact);
                if (!seen.Add(artifact.platform)) throw new InvalidDataException("Die Launcher-Plattform ist doppelt vorhanden.");
            }
            // A null or unlisted platform fails here even when the manifest is otherwise valid.
            if (!seen.Contains(platform)) throw new InvalidDataException("Für dieses System ist kein Launcher-Update verfügbar.");
        }

        /// <summary>
        /// Validation runs first, so First cannot miss, and the duplicate check makes the match
        /// unique.
        /// </summary>
        public static LauncherUpdateArtifact FindArtifact(LauncherUpdateManifest manifest, string platform)
        {
            ValidateManifest(manifest, platform);
            return manifest.artifacts.First(item => item.platform == platform);
        }

        /// <summary>
        /// Checks one artifact record on its own: known platform, a known archive root with exactly
        /// the executable path that belongs to that root, a size in 1..512 MiB, a 64-char lowercase
        /// hex SHA-256, and an https URL on an accepted host and the manifest's port under
        /// /downloads/.
        /// </summary>
        public static void ValidateArtifact(LauncherUpdateArtifact artifact)
        {
            var manifestBase = new Uri(ManifestUrl); Uri uri;
            if (artifact == null || ExpectedExecutable(artifact.platform) == null
                || (artifact.archiveRoot != ArchiveRoot && artifact.archiveRoot != LegacyArchiveRoot)
                || artifact.executable != (IsLegacy(artifact) ? LegacyExecutable(artifact.platform) : ExpectedExecutable(artifact.platform))
                || artifact.bytes < 1 || artifact.bytes > MaximumPackageBytes || !IsHash(artifact.sha256)
                || !Uri.TryCreate(artifact.url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps
                || !IsDownloadHost(uri.Host) || uri.Port != manifestBase.Port
                || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment)
                || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
                throw new InvalidDataException("Die Angaben zum Launcher-Paket sind ungültig.");
        }

        /// <summary>
        /// Runs in the current launcher before any file of the installation is touched. Checks
        /// follow a fixed order: manifest, the caller's artifact against the manifest's entry, the
        /// target still being the same installation, the update being newer, and the install
        /// location being writable. Only then is a job folder created, and any later failure
        /// deletes that folder and rethrows.
        /// </summary>
        public static LauncherUpdateJob PrepareUpdate(string zipPath, LauncherUpdateManifest manifest, LauncherUpdateArtifact artifact,
            LauncherInstallation target, CancellationToken cancellation = new CancellationToken(), Action<float, string> progress = null)
        {
            if (target == null) throw new InvalidDataException("Es wurde kein Launcher ausgewählt.");
            ValidateManifest(manifest, target.platform);
            var trusted = FindArtifact(manifest, target.platform);
            // The caller's artifact must match the manifest's entry for the target's platform in
            // SHA-256, URL and byte size.
            if (artifact == null || artifact.sha256 != trusted.sha256 || artifact.url != trusted.url || artifact.bytes != trusted.bytes)
                throw new InvalidDataException("Launcher-Paket und Versionsangabe stimmen nicht überein.");
            // Re-reads the installation from disk, including the running-process scan, so a target
            // moved or replaced since selection is caught on the next line.
            var current = ValidateInstallation(target.executable);
            if (current.platform != target.platform || !SamePath(current.root, target.root)) throw new InvalidDataException("Der ausgewählte Launcher hat sich geändert.");
            if (!IsNewer(manifest.version, current.version)) throw new InvalidDataException("Dieser Launcher ist bereits aktuell.");
            // Runs before any job folder exists, so a read-only or translocated launcher fails
            // without leaving staging behind.
            EnsureUpdateDestination(current);
            EnsureDirectory(UpdatesRoot);
            // A new GUID in "N" form (32 hex digits) names the job; LoadValidatedJob later accepts
            // only UpdatesRoot/Jobs/<id>/job.xml for that id.
            var id = Guid.NewGuid().ToString("N");
            var job = SafeChild(UpdatesRoot, "Jobs/" + id);
            EnsureDirectory(job);
            try
            {
                // The source download is checked first so a wrong or truncated file fails before
                // anything is copied.
                VerifyArchive(zipPath, artifact, cancellation);
                var package = Path.Combine(job, "package.zip");
                CopyFile(zipPath, package, cancellation);
                VerifyArchive(package, artifact, cancellation); // second verified copy for the detached helper
                if (progress != null) progress(0.25f, "Launcher-Dateien werden vorbereitet");
                var payload = Path.Combine(job, "Payload");
                // Extraction writes with CreateNew, which works here because the job folder was
                // just created.
                ExtractPackage(package, payload, artifact, cancellation, progress);
                var sourceRoot = Path.Combine(payload, artifact.archiveRoot);
                // Sets execute permissions on the macOS executable and libraries after extraction;
                // returns at once for Windows artifacts.
                RestoreMacPermissions(sourceRoot, artifact);
                // Exact string comparison with manifest.version; since installation versions are
                // normalized (for example 1.4 reads as 1.4.0), the manifest must state the
                // normalized form.
                if (ValidateInstallation(Path.Combine(sourceRoot, artifact.executable.Replace('/', Path.DirectorySeparatorChar)), false).version != manifest.version)
                    throw new InvalidDataException("Das Paket enthält eine andere Launcher-Version.");
                var releasePath = Path.Combine(job, "release.xml");
                // The manifest is stored next to the payload, and its hash goes into the job, so
                // later steps read this copy and detect edits to it.
                WriteXml(releasePath, manifest);
                // Hashes of the current executable and its managed assembly are pinned so
                // LoadValidatedJob can tell whether the target changed before applying.
                var update = new LauncherUpdateJob
                {
                    id = id, platform = artifact.platform, version = manifest.version, jobPath = Path.Combine(job, "job.xml"),
                    targetRoot = current.root, targetExecutable = current.executable,
                    previousExecutableSha256 = Hash(current.executable), previousManagedSha256 = Hash(ManagedAssembly(current)),
                    manifestSha256 = Hash(releasePath), artifactSha256 = artifact.sha256, createdUtc = DateTime.UtcNow.ToString("O")
                };
                WriteXml(update.jobPath, update);
                // The first status written; GetJobStatus reports it until the helper writes its
                // own.
                SetStatus(update, "waiting", "Bitte den bisherigen Launcher regulär schließen.");
                if (progress != null) progress(1, "Launcher-Update ist vorbereitet");
                return update;
            }
            catch
            {
                // An IOException during cleanup is ignored so the bare throw rethrows the original
                // failure.
                try { if (Directory.Exists(job)) Directory.Delete(job, true); } catch (IOException) { }
                throw;
            }
        }

        /// <summary>
        /// Uses only jobPath from the passed object and reloads the rest from disk, re-checking the
        /// target against the pinned hashes, the writability of the location and every prepared
        /// file. It then starts the extracted new executable without graphics, passing the job path
        /// and a log path in the job folder. The caller owns the returned Process.
        /// </summary>
        public static Process LaunchApplyHelper(LauncherUpdateJob job)
        {
            var validated = LoadValidatedJob(job == null ? null : job.jobPath);
            EnsureUpdateDestination(ValidateInstallation(validated.targetExecutable, false));
            ValidatePreparedPayload(validated, CancellationToken.None);
            var executable = SourceExecutable(validated);
            var start = new ProcessStartInfo
            {
                FileName = executable, WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false,
            };
            // ArgumentList passes each value as its own argument, so job and log paths containing
            // spaces stay whole, and each value follows its switch as CommandLineValue expects.
            start.ArgumentList.Add("-batchmode"); start.ArgumentList.Add("-nographics");
            start.ArgumentList.Add("-launcher-apply-update"); start.ArgumentList.Add(validated.jobPath);
            start.ArgumentList.Add("-logFile"); start.ArgumentList.Add(Path.Combine(JobDirectory(validated), "helper.log"));
            var process = Process.Start(start);
            if (process == null) throw new IOException("Der Launcher-Updater konnte nicht gestartet werden.");
            return process;
        }

        /// <summary>
        /// Loads the job without target verification, so status stays readable while the
        /// installation is being replaced; a missing status.xml yields a synthesized "waiting"
        /// status, and files over 8 KiB are rejected.
        /// </summary>
        public static LauncherUpdateStatus GetJobStatus(LauncherUpdateJob job)
        {
            var path = Path.Combine(JobDirectory(LoadValidatedJob(job == null ? null : job.jobPath, false)), "status.xml");
            return File.Exists(path) ? ReadXml<LauncherUpdateStatus>(path, 8192) : new LauncherUpdateStatus { state = "waiting", message = "Update wird vorbereitet." };
        }

        /// <summary>
        /// LoadValidatedJob has already tied jobPath to UpdatesRoot/Jobs/&lt;id&gt;/job.xml, so
        /// this is that id's folder.
        /// </summary>
        static string JobDirectory(LauncherUpdateJob job) { return Path.GetDirectoryName(job.jobPath); }
        /// <summary>
        /// Each call re-hashes release.xml against the pinned hash, re-reads it and matches version
        /// and artifact hash to the job; SourceRoot, SourceExecutable, FinalRoot and
        /// FinalExecutable all go through it.
        /// </summary>
        static LauncherUpdateArtifact JobArtifact(LauncherUpdateJob job)
        {
            var releasePath = Path.Combine(JobDirectory(job), "release.xml");
            if (Hash(releasePath) != job.manifestSha256) throw new InvalidDataException("Die vorbereiteten Versionsangaben wurden verändert.");
            var manifest = ReadXml<LauncherUpdateManifest>(releasePath, MaximumManifestBytes);
            var artifact = FindArtifact(manifest, job.platform);
            if (manifest.version != job.version || artifact.sha256 != job.artifactSha256) throw new InvalidDataException("Der Update-Auftrag passt nicht zum Paket.");
            return artifact;
        }
        static string SourceRoot(LauncherUpdateJob job) { return Path.Combine(JobDirectory(job), "Payload", JobArtifact(job).archiveRoot); }
        /// <summary>
        /// SafeChild keeps the artifact's executable path inside the extracted root.
        /// </summary>
        static string SourceExecutable(LauncherUpdateJob job) { return SafeChild(SourceRoot(job), JobArtifact(job).executable); }
        /// <summary>
        /// Windows updates in place, so the final root is the target folder. On macOS the new
        /// bundle is placed beside the old one and named by the first segment of the artifact's
        /// executable path; for example target /Apps/Old.app with executable
        /// New.app/Contents/MacOS/X gives /Apps/New.app.
        /// </summary>
        static string FinalRoot(LauncherUpdateJob job)
        {
            if (job.platform != Mac) return job.targetRoot;
            return Path.Combine(Path.GetDirectoryName(job.targetRoot), JobArtifact(job).executable.Split('/')[0]);
        }
        /// <summary>
        /// macOS: the relative executable path already begins with the bundle name, so it is joined
        /// to the bundle's parent rather than to the bundle itself.
        /// </summary>
        static string FinalExecutable(LauncherUpdateJob job)
        {
            if (job.platform != Mac) return SafeChild(job.targetRoot, JobArtifact(job).executable);
            return SafeChild(Path.GetDirectoryName(job.targetRoot), JobArtifact(job).executable);
        }
        /// <summary>
        /// On Windows the assembly lives under &lt;exe name&gt;_Data/Managed next to the
        /// executable; on macOS under Contents/Resources/Data/Managed inside the bundle. Its hash
        /// is pinned in the job as a second identity check.
        /// </summary>
        static string ManagedAssembly(LauncherInstallation target)
        {
            return target.platform == Windows
                ? Path.Combine(target.root, WindowsData(target.executable), "Managed", "Assembly-CSharp.dll")
                : Path.Combine(target.root, "Contents", "Resources", "Data", "Managed", "Assembly-CSharp.dll");
        }

        /// <summary>
        /// Reads a job file of at most 32 KiB and rejects it unless every field is well formed and
        /// it was created within the last 2 days and no more than 10 minutes in the future; for
        /// example a job created 47 hours ago passes and one from 49 hours ago fails. With
        /// verifyTarget the installed target must still hash as it did when prepared.
        /// </summary>
        static LauncherUpdateJob LoadValidatedJob(string path, bool verifyTarget = true)
        {
            if (String.IsNullOrEmpty(path)) throw new InvalidDataException("Der Update-Auftrag fehlt.");
            // Normalizing first means relative segments cannot make the location checks below
            // compare unequal forms.
            path = Path.GetFullPath(path);
            RejectLinks(path);
            var job = ReadXml<LauncherUpdateJob>(path, 32 * 1024);
            DateTime created; Guid guid; Version version;
            if (job.schemaVersion != 1 || !Guid.TryParseExact(job.id, "N", out guid) || ExpectedExecutable(job.platform) == null
                || !Version.TryParse(job.version, out version) || !IsHash(job.artifactSha256) || !IsHash(job.manifestSha256)
                || !IsHash(job.previousExecutableSha256) || !IsHash(job.previousManagedSha256)
                || !DateTime.TryParse(job.createdUtc, out created) || DateTime.UtcNow - created.ToUniversalTime() > TimeSpan.FromDays(2) || created.ToUniversalTime() > DateTime.UtcNow.AddMinutes(10))
                throw new InvalidDataException("Der Launcher-Update-Auftrag ist ungültig oder abgelaufen.");
            var expected = Path.Combine(UpdatesRoot, "Jobs", job.id, "job.xml");
            // Two checks: the file read must sit exactly where its own id says, and the path
            // recorded inside it must be that same file.
            if (!SamePath(path, expected) || !SamePath(job.jobPath, path)) throw new InvalidDataException("Der Update-Auftrag liegt außerhalb des vorgesehenen Ordners.");
            // Checking both directions rejects a target equal to, inside or containing the updates
            // folder, and a target inside the cache's Games folder, so a replace step cannot move
            // staging or game data.
            if (IsWithin(job.targetRoot, UpdatesRoot) || IsWithin(UpdatesRoot, job.targetRoot) || IsWithin(job.targetRoot, Path.Combine(GetLauncherCacheRoot(), "Games")))
                throw new InvalidDataException("Ein Spiel- oder Stagingordner darf nicht als Launcher ersetzt werden.");
            if (verifyTarget)
            {
                // The process scan is skipped here; only identity and the pinned hashes matter.
                var target = ValidateInstallation(job.targetExecutable, false);
                if (target.platform != job.platform || !SamePath(target.root, job.targetRoot) || Hash(target.executable) != job.previousExecutableSha256 || Hash(ManagedAssembly(target)) != job.previousManagedSha256)
                    throw new InvalidDataException("Die ausgewählte Launcher-Installation hat sich seit der Vorbereitung geändert.");
            }
            return job;
        }
        /// <summary>
        /// Walks the whole chain of the prepared state: release.xml hash, manifest, artifact hash,
        /// zip size and hash, each extracted file against its zip entry with no extra files, and
        /// finally the extracted executable's version against the job.
        /// </summary>
        static void ValidatePreparedPayload(LauncherUpdateJob job, CancellationToken cancellation)
        {
            var releasePath = Path.Combine(JobDirectory(job), "release.xml");
            if (Hash(releasePath) != job.manifestSha256) throw new InvalidDataException("Die vorbereiteten Versionsangaben wurden verändert.");
            var manifest = ReadXml<LauncherUpdateManifest>(releasePath, MaximumManifestBytes);
            var artifact = FindArtifact(manifest, job.platform);
            if (manifest.version != job.version || artifact.sha256 != job.artifactSha256) throw new InvalidDataException("Der vorbereitete Update-Auftrag passt nicht zum Paket.");
            var zip = Path.Combine(JobDirectory(job), "package.zip");
            VerifyArchive(zip, artifact, cancellation);
            VerifyExtracted(zip, Path.Combine(JobDirectory(job), "Payload"), artifact, cancellation);
            if (ValidateInstallation(SourceExecutable(job), false).version != job.version) throw new InvalidDataException("Die vorbereitete Launcher-Version ist ungültig.");
        }
        /// <summary>
        /// WriteXml swaps the file in whole, so a reader in another process sees either the old
        /// status or the new one.
        /// </summary>
        static void SetStatus(LauncherUpdateJob job, string state, string message)
        {
            WriteXml(Path.Combine(JobDirectory(job), "status.xml"), new LauncherUpdateStatus { state = state, message = message, updatedUtc = DateTime.UtcNow.ToString("O") });
        }

        /// <summary>
        /// The size comparison runs before hashing, so a wrong-sized file fails without being read
        /// in full.
        /// </summary>
        static void VerifyArchive(string path, LauncherUpdateArtifact artifact, CancellationToken cancellation)
        {
            ValidateArtifact(artifact); RejectLinks(path);
            if (!File.Exists(path) || new FileInfo(path).Length != artifact.bytes || Hash(path, cancellation) != artifact.sha256)
                throw new InvalidDataException("Das Launcher-Paket ist unvollständig oder die Prüfsumme stimmt nicht.");
        }
        /// <summary>
        /// Entries ending in "/" become folders; files are created with CreateNew and copied with
        /// CopyBounded against the entry's declared length, so an existing file or a length
        /// mismatch throws.
        /// </summary>
        static void ExtractPackage(string path, string destination, LauncherUpdateArtifact artifact, CancellationToken cancellation, Action<float, string> progress)
        {
            EnsureDirectory(destination);
            int index = 0;
            using (var zip = ZipFile.OpenRead(path))
            {
                var entries = ValidEntries(zip, artifact);
                foreach (var entry in entries)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Trailing slashes are trimmed so directory entries map to their folder path;
                    // SafeChild throws for entries that resolve outside the destination or to the
                    // destination itself.
                    var target = SafeChild(destination, entry.FullName.TrimEnd('/'));
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) EnsureDirectory(target);
                    else
                    {
                        EnsureDirectory(Path.GetDirectoryName(target));
                        using (var from = entry.Open()) using (var to = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            CopyBounded(from, to, entry.Length, cancellation);
                        // Progress moves from 0.25 to 0.90 as files are written; for example after
                        // the 5th of 10 entries it reports 0.25 + 0.65 × 5 / 10 = 0.575. Directory
                        // entries count in the total but not in index.
                        if (progress != null) progress(0.25f + 0.65f * ++index / entries.Count, "Launcher-Dateien werden vorbereitet");
                    }
                }
            }
        }
        /// <summary>
        /// Each file entry's extracted copy must exist, have the entry's length and match the
        /// SHA-256 of the decompressed entry; afterwards any file on disk that no entry produced
        /// throws.
        /// </summary>
        static void VerifyExtracted(string path, string destination, LauncherUpdateArtifact artifact, CancellationToken cancellation)
        {
            // Full paths compared case-insensitively, matching how SafeChild results are recorded.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = ZipFile.OpenRead(path))
                foreach (var entry in ValidEntries(zip, artifact))
                if (!entry.FullName.EndsWith("/", StringComparison.Ordinal))
                {
                    // Paths are added before the existence check, but any missing file throws at
                    // once, so the set only matters when all entries matched.
                    var file = SafeChild(destination, entry.FullName); RejectLinks(file); seen.Add(Path.GetFullPath(file));
                    if (!File.Exists(file) || new FileInfo(file).Length != entry.Length) throw new InvalidDataException("Vorbereitete Launcher-Dateien wurden verändert.");
                    using (var stream = entry.Open()) using (var sha = SHA256.Create())
                        if (Hex(sha.ComputeHash(stream)) != Hash(file, cancellation)) throw new InvalidDataException("Vorbereitete Launcher-Dateien wurden verändert.");
                }
            foreach (var file in Directory.GetFiles(destination, "*", SearchOption.AllDirectories))
                if (!seen.Contains(Path.GetFullPath(file))) throw new InvalidDataException("Unerwartete Datei im vorbereiteten Launcher.");
        }
        /// <summary>
        /// macOS only: sets mode 755 on the bundle executable and on each file under Contents
        /// ending in .dylib or .bundle.
        /// </summary>
        static void RestoreMacPermissions(string source, LauncherUpdateArtifact artifact)
        {
            if (artifact.platform != Mac) return;
            var bundle = Path.Combine(source, artifact.executable.Split('/')[0]);
            SetExecutable(SafeChild(source, artifact.executable));
            foreach (var file in Directory.GetFiles(Path.Combine(bundle, "Contents"), "*", SearchOption.AllDirectories))
                if (file.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)) SetExecutable(file);
        }
        static void SetExecutable(string file)
        {
            RejectLinks(file);
            // The octal string 755 converts to 493 decimal (7×64 + 5×8 + 5); a nonzero return from
            // chmod throws.
            if (chmod(file, Convert.ToInt32("755", 8)) != 0) throw new IOException("Die Mac-Startdatei konnte nicht ausführbar gemacht werden.");
        }

        /// <summary>
        /// Streams the file in 128 KiB blocks, checking cancellation after each read, and returns
        /// lowercase hex, the same form IsHash accepts.
        /// </summary>
        internal static string Hash(string path, CancellationToken cancellation = new CancellationToken())
        {
            RejectLinks(path);
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
            {
                var buffer = new byte[128 * 1024]; int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) { cancellation.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, n, buffer, 0); }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return Hex(sha.Hash);
            }
        }
        /// <summary>
        /// BitConverter gives "AB-CD"; removing dashes and lowering gives "abcd".
        /// </summary>
        static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Exactly 64 characters of 0-9 or a-f; uppercase hex is rejected.
        /// </summary>
        static bool IsHash(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        /// <summary>
        /// Null or empty on either side gives false. Example: C:\A\ and c:\a are equal after
        /// full-path resolution, trimming the trailing separator and ignoring case.
        /// </summary>
        static bool SamePath(string a, string b) { return !String.IsNullOrEmpty(a) && !String.IsNullOrEmpty(b) && String.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), Paths); }
        /// <summary>
        /// Appending a separator to the parent means C:\Foo does not count as inside C:\FooBar.
        /// </summary>
        static bool IsWithin(string child, string parent) { return SamePath(child, parent) || Path.GetFullPath(child).StartsWith(Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, Paths); }
        /// <summary>
        /// Forward slashes become the native separator and ".." segments are resolved before the
        /// check, so "a/../../x" escapes and throws; a relative path that resolves to the parent
        /// itself also throws.
        /// </summary>
        internal static string SafeChild(string parent, string relative)
        {
            var target = Path.GetFullPath(Path.Combine(parent, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!IsWithin(target, parent) || SamePath(target, parent)) throw new InvalidDataException("Ein Update-Pfad verlässt den vorgesehenen Ordner.");
            return target;
        }
        /// <summary>
        /// Walks from the full path up to the filesystem root and throws if any component that
        /// exists carries the ReparsePoint attribute; components that do not exist yet are skipped,
        /// so it can run before creation.
        /// </summary>
        internal static void RejectLinks(string path)
        {
            for (var current = Path.GetFullPath(path); !String.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Verknüpfungen sind im Launcher-Updatepfad nicht erlaubt.");
            }
        }
        /// <summary>
        /// Checked before and after creation, so a link already at the path or anywhere above it is
        /// caught either way.
        /// </summary>
        static void EnsureDirectory(string path) { RejectLinks(path); Directory.CreateDirectory(path); RejectLinks(path); }
        /// <summary>
        /// CreateNew means an existing target throws instead of being overwritten; the expected
        /// length is the source length at open time.
        /// </summary>
        static void CopyFile(string source, string target, CancellationToken cancellation)
        {
            RejectLinks(source); RejectLinks(target);
            using (var from = File.OpenRead(source)) using (var to = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                CopyBounded(from, to, from.Length, cancellation);
        }
        /// <summary>
        /// Throws as soon as more bytes arrive than expected, before writing that chunk, and throws
        /// if fewer arrived. Example: length 10, reads of 8 then 4 give 12 &gt; 10 and the second
        /// chunk is not written.
        /// </summary>
        static void CopyBounded(Stream input, Stream output, long length, CancellationToken cancellation)
        {
            var buffer = new byte[128 * 1024]; long copied = 0; int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellation.ThrowIfCancellationRequested(); copied += n;
                if (copied > length) throw new InvalidDataException("Eine Update-Datei hat eine ungültige Länge.");
                output.Write(buffer, 0, n);
            }
            if (copied != length) throw new InvalidDataException("Eine Update-Datei ist unvollständig.");
        }
        /// <summary>
        /// Serializes to a uniquely named temporary file in the same folder, flushes it to disk,
        /// then replaces or moves it into place; the finally block removes the temporary file if it
        /// is still there.
        /// </summary>
        static void WriteXml<T>(string path, T value)
        {
            EnsureDirectory(Path.GetDirectoryName(path)); RejectLinks(path);
            var temp = path + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { new XmlSerializer(typeof(T)).Serialize(stream, value); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Size is checked before opening; DTDs are prohibited, no resolver is used, and the
        /// character limit equals the byte limit.
        /// </summary>
        static T ReadXml<T>(string path, long maximum)
        {
            RejectLinks(path);
            if (!File.Exists(path) || new FileInfo(path).Length > maximum) throw new InvalidDataException("Die Update-Datei fehlt oder ist zu groß.");
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maximum };
            using (var stream = File.OpenRead(path)) using (var reader = XmlReader.Create(stream, settings)) return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
        /// <summary>
        /// Re-reads the installation and refuses macOS paths containing an AppTranslocation
        /// segment. It then creates, writes and renames a uniquely named probe folder where the
        /// apply step will move files: the bundle's parent on macOS, the install folder on Windows.
        /// IO, access and security errors become LauncherUpdateLocationException with a user hint.
        /// </summary>
        public static void EnsureUpdateDestination(LauncherInstallation target)
        {
            if (target == null) throw new ArgumentNullException("target");
            var current = ValidateInstallation(target.executable, false);
            if (current.platform != target.platform || !SamePath(current.root, target.root)) throw new InvalidDataException("Die ausgewählte Launcher-Installation hat sich geändert.");
            var guidance = current.platform == Mac
                ? "Launcher im Finder in „Programme“ verschieben und dort neu öffnen. Dieser Startort ist geschützt; Spiele bleiben erhalten."
                : "Launcher in einen beschreibbaren eigenen Ordner verschieben und dort neu öffnen. Spiele bleiben erhalten.";
            if (current.platform == Mac && current.root.Split(Path.DirectorySeparatorChar).Any(part => String.Equals(part, "AppTranslocation", StringComparison.OrdinalIgnoreCase)))
                throw new LauncherUpdateLocationException(guidance, null);
            // On macOS the whole bundle is moved, so its parent must be writable; on Windows
            // entries are moved inside the install folder.
            var parent = current.platform == Mac ? Path.GetDirectoryName(current.root) : current.root;
            RejectLinks(parent);
            var probe = Path.Combine(parent, ".pvp-launcher-write-check-" + Guid.NewGuid().ToString("N"));
            var renamed = probe + "-renamed";
            bool createdProbe = false, renamedProbe = false;
            try
            {
                RequireAbsent(probe);
                RequireAbsent(renamed);
                Directory.CreateDirectory(probe);
                createdProbe = true;
                RejectLinks(probe);
                using (var file = new FileStream(Path.Combine(probe, "probe"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    file.WriteByte(1);
                // Renaming is probed as well because applying the update moves folders rather than
                // only writing files.
                Directory.Move(probe, renamed);
                renamedProbe = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                throw new LauncherUpdateLocationException(guidance, ex);
            }
            finally
            {
                // Cleanup targets whichever name exists at that point, and cleanup errors also
                // surface as LauncherUpdateLocationException.
                if (createdProbe)
                {
                    var cleanup = renamedProbe ? renamed : probe;
                    try
                    {
                        RejectLinks(cleanup);
                        var file = Path.Combine(cleanup, "probe");
                        RejectLinks(file);
                        if (File.Exists(file)) File.Delete(file);
                        Directory.Delete(cleanup, false);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                    {
                        throw new LauncherUpdateLocationException(guidance, ex);
                    }
                }
            }
        }
        /// <summary>
        /// The public overload also scans running launchers to fill processIds and isRunning.
        /// </summary>
        public static LauncherInstallation ValidateInstallation(string executableOrBundle) { return ValidateInstallation(executableOrBundle, true); }
        /// <summary>
        /// Accepts a rooted path to a Windows executable, a macOS bundle or a bundle's inner
        /// executable, and returns platform, root (install folder on Windows, bundle on macOS),
        /// executable path and normalized version.
        /// </summary>
        static LauncherInstallation ValidateInstallation(string executableOrBundle, bool includeRunning)
        {
            if (String.IsNullOrWhiteSpace(executableOrBundle) || !Path.IsPathRooted(executableOrBundle))
                throw new InvalidDataException("Bitte den vollständigen Pfad des bisherigen Launchers auswählen.");
            // Trimming a trailing separator lets a bundle path written as "X.app/" be recognized
            // as a bundle.
            var executable = Path.GetFullPath(executableOrBundle.Trim()).TrimEnd(Path.DirectorySeparatorChar);
            if (executable.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                // A bundle path resolves through its Info.plist CFBundleExecutable, and only two
                // executable names are accepted.
                var bundleName = ReadPlist(Path.Combine(executable, "Contents", "Info.plist"), "CFBundleExecutable");
                if (bundleName != "PVP4EVER Launcher" && bundleName != "Zenrarex Launcher") throw new InvalidDataException("Unbekannte Launcher-Startdatei.");
                executable = Path.Combine(executable, "Contents", "MacOS", bundleName);
            }
            RejectLinks(executable);
            if (!File.Exists(executable)) throw new InvalidDataException("Die ausgewählte Launcher-Startdatei wurde nicht gefunden.");
            string platform, root, version;
            if (String.Equals(Path.GetFileName(executable), "PVP4EVERLauncher.exe", StringComparison.OrdinalIgnoreCase) || String.Equals(Path.GetFileName(executable), "ZenrarexLauncher.exe", StringComparison.OrdinalIgnoreCase))
            {
                platform = Windows; root = Path.GetDirectoryName(executable);
                // Requires the player DLL, globalgamemanagers and the managed assembly beside the
                // executable, so a lone copied executable is rejected.
                if (!File.Exists(Path.Combine(root, "UnityPlayer.dll")) || !File.Exists(Path.Combine(root, WindowsData(executable), "globalgamemanagers")) || !File.Exists(Path.Combine(root, WindowsData(executable), "Managed", "Assembly-CSharp.dll")))
                    throw new InvalidDataException("Bitte den vollständigen Launcher-Ordner auswählen, nicht eine einzelne kopierte EXE.");
                var data = Path.Combine(root, WindowsData(executable)); var identity = Path.Combine(data, "app.info");
                RejectLinks(identity);
                // app.info must be at most 256 bytes and, with CR removed and trailing newlines
                // trimmed, equal one of two fixed two-line texts; the executable and the managed
                // assembly must each be over 64 bytes and start with "MZ".
                if (!File.Exists(identity) || new FileInfo(identity).Length > 256 || !new[] { "DRAVAFEN\nPVP4EVER Launcher", "DRAVAFEN\nZenrarex Launcher" }.Contains(File.ReadAllText(identity).Replace("\r", "").TrimEnd('\n')) || !IsPortableExecutable(executable) || !IsPortableExecutable(Path.Combine(data, "Managed", "Assembly-CSharp.dll")))
                    throw new InvalidDataException("Die ausgewählte EXE gehört nicht zum IXDEVIO-Launcher.");
                var buildIdentity = Path.Combine(data, "StreamingAssets", "launcher-identity.txt");
                // Without a build identity file the version is 0.0.0, so IsNewer accepts any
                // parsed manifest version above it, such as 1.0.0.
                version = File.Exists(buildIdentity) ? ReadBuildIdentity(buildIdentity) : "0.0.0";
            }
            else if ((Path.GetFileName(executable) == "PVP4EVER Launcher" || Path.GetFileName(executable) == "Zenrarex Launcher") && Path.GetFileName(Path.GetDirectoryName(executable)) == "MacOS")
            {
                // Three levels up from the executable: MacOS, then Contents, then the bundle
                // folder.
                platform = Mac; root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(executable)));
                if (Path.GetFileName(root) != "PVP4EVERLauncher.app" && Path.GetFileName(root) != "ZenrarexLauncher.app") throw new InvalidDataException("Die ausgewählte App ist kein bekanntes Launcher-Paket.");
                var plist = Path.Combine(root, "Contents", "Info.plist"); RejectLinks(plist);
                if (ReadPlist(plist, "CFBundleIdentifier") != "com.dravafen.zenrarex.launcher" || ReadPlist(plist, "CFBundleExecutable") != Path.GetFileName(executable)) throw new InvalidDataException("Die ausgewählte App gehört nicht zum IXDEVIO-Launcher.");
                if (!File.Exists(Path.Combine(root, "Contents", "Resources", "Data", "Managed", "Assembly-CSharp.dll"))) throw new InvalidDataException("Das Launcher-App-Paket ist unvollständig.");
                // The bundle's short version string is normalized the same way as the Windows
                // build identity.
                version = NormalizeVersion(ReadPlist(plist, "CFBundleShortVersionString"));
            }
            else throw new InvalidDataException("Bitte PVP4EVERLauncher.exe oder PVP4EVERLauncher.app auswählen.");
            RejectLinks(root);
            // processIds starts empty so callers that skip the scan get an empty array rather than
            // null.
            var result = new LauncherInstallation { platform = platform, root = root, executable = executable, version = version, processIds = Array.Empty<int>() };
            RejectLinks(ManagedAssembly(result));
            if (includeRunning)
            {
                // Running processes are matched by full executable path, and Distinct removes a
                // pid reported by both macOS scans.
                result.processIds = RunningLaunchers().Where(p => SamePath(p.Item1, executable)).Select(p => p.Item2).Distinct().ToArray();
                result.isRunning = result.processIds.Length > 0;
            }
            return result;
        }
        static string NormalizeVersion(string value)
        {
            Version parsed;
            if (!Version.TryParse(value, out parsed)) throw new InvalidDataException("Die Launcher-Version ist nicht lesbar.");
            return parsed.Revision > 0 ? parsed.ToString() : parsed.Major + "." + parsed.Minor + "." + Math.Max(0, parsed.Build);
        }
        /// <summary>
        /// File of at most 512 bytes with exactly three lines after CR removal: product id, bundle
        /// identifier and version.
        /// </summary>
        static string ReadBuildIdentity(string path)
        {
            RejectLinks(path); if (new FileInfo(path).Length > 512) throw new InvalidDataException("Die Launcher-Buildkennung ist ungültig.");
            var values = File.ReadAllText(path).Replace("\r", "").TrimEnd('\n').Split('\n');
            if (values.Length != 3 || values[0] != ProductId || values[1] != "com.dravafen.zenrarex.launcher") throw new InvalidDataException("Die Launcher-Buildkennung gehört zu einem anderen Produkt.");
            return NormalizeVersion(values[2]);
        }
        /// <summary>
        /// Only the length and the first two bytes are checked.
        /// </summary>
        static bool IsPortableExecutable(string path)
        { RejectLinks(path); using (var stream = File.OpenRead(path)) return stream.Length > 64 && stream.ReadByte() == 'M' && stream.ReadByte() == 'Z'; }
        /// <summary>
        /// Looks for the key among the top-level dict's key elements and returns the text of the
        /// element right after it, or null when the key is absent; files over 128 KiB or missing
        /// throw.
        /// </summary>
        static string ReadPlist(string path, string key)
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 128 * 1024) throw new InvalidDataException("Das Launcher-App-Paket enthält keine gültige Kennung.");
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersInDocument = 128 * 1024 })) document.Load(reader);
            foreach (XmlNode node in document.SelectNodes("/plist/dict/key")) if (node.InnerText == key) return node.NextSibling?.InnerText;
            return null;
        }

        /// <summary>
        /// Collects candidate executable paths from running launchers and the registry file, with
        /// case-insensitive de-duplication. Each candidate is validated without its own process
        /// scan, kept only for the current platform and outside the updates folder, and given the
        /// pids found earlier. Registry read errors and candidate validation errors skip that
        /// source or that candidate.
        /// </summary>
        public static List<LauncherInstallation> DiscoverInstallations()
        {
            var running = RunningLaunchers();
            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in running) candidates.Add(p.Item1);
            try
            {
                if (File.Exists(RegistryPath))
                {
                    var registered = ReadXml<LauncherInstallation>(RegistryPath, 16 * 1024);
                    if (registered != null && !String.IsNullOrEmpty(registered.executable)) candidates.Add(registered.executable);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is InvalidOperationException || ex is UnauthorizedAccessException || ex is XmlException) { }
            var found = new List<LauncherInstallation>();
            foreach (var candidate in candidates)
            {
                try
                {
                    var item = ValidateInstallation(candidate, false);
                    // Skipping anything under UpdatesRoot keeps a running helper's extracted
                    // payload from being offered as an installation.
                    if (item.platform != Platform || IsWithin(item.root, UpdatesRoot)) continue;
                    item.processIds = running.Where(p => SamePath(p.Item1, candidate)).Select(p => p.Item2).Distinct().ToArray();
                    item.isRunning = item.processIds.Length > 0;
                    found.Add(item);
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is ArgumentException || ex is XmlException) { }
            }
            return found;
        }
        /// <summary>
        /// Only the process's own executable can be recorded, and only for the current platform and
        /// outside the updates folder; the result is what DiscoverInstallations reads from the
        /// registry file.
        /// </summary>
        public static void RegisterCurrentInstallation(string executablePath)
        {
            var item = ValidateInstallation(executablePath, false);
            if (!SamePath(Process.GetCurrentProcess().MainModule.FileName, item.executable) || item.platform != Platform || IsWithin(item.root, UpdatesRoot))
                throw new InvalidDataException("Nur der laufende reguläre Launcher kann sich registrieren.");
            WriteXml(RegistryPath, item);
        }
        /// <summary>
        /// Returns (executable path, pid) pairs of running launchers. Windows looks processes up by
        /// the two archive-root names; processes whose main module cannot be read are skipped.
        /// macOS combines running applications reported for the bundle identifier with a scan of
        /// all pids whose executable file name matches, so one process can appear twice.
        /// </summary>
        static List<Tuple<string, int>> RunningLaunchers()
        {
            var result = new List<Tuple<string, int>>();
            if (Platform == Windows)
            {
                foreach (var name in new[] { ArchiveRoot, LegacyArchiveRoot })
                    foreach (var process in Process.GetProcessesByName(name))
                        using (process) { try { result.Add(Tuple.Create(process.MainModule.FileName, process.Id)); } catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is NotSupportedException) { } }
            }
            else if (Platform == Mac)
            {
                IntPtr pool = IntPtr.Zero;
                try
                {
                    // An autorelease pool is created first and drained in finally so objects
                    // returned by the Objective-C calls below are released.
                    pool = Objc(Objc(objc_getClass("NSAutoreleasePool"), sel_registerName("alloc")), sel_registerName("init"));
                    var bundleId = ObjcString(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), "com.dravafen.zenrarex.launcher");
                    var apps = ObjcArg(objc_getClass("NSRunningApplication"), sel_registerName("runningApplicationsWithBundleIdentifier:"), bundleId);
                    var count = ObjcCount(apps, sel_registerName("count")).ToUInt64();
                    // At most 64 running applications are examined.
                    for (ulong i = 0; i < Math.Min(64, count); i++)
                    {
                        var app = ObjcIndex(apps, sel_registerName("objectAtIndex:"), new UIntPtr(i));
                        var urlHandle = Objc(Objc(Objc(app, sel_registerName("executableURL")), sel_registerName("path")), sel_registerName("UTF8String"));
                        var path = urlHandle == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(urlHandle);
                        int pid = ObjcPid(app, sel_registerName("processIdentifier"));
                        if (!String.IsNullOrEmpty(path) && pid > 0) result.Add(Tuple.Create(path, pid));
                    }
                }
                catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
                finally { if (pool != IntPtr.Zero) Objc(pool, sel_registerName("drain")); }

                // The first call with a null buffer asks for the size needed; negative results or
                // sizes above 1 MiB throw.
                int bytesNeeded = proc_listpids(1, 0, IntPtr.Zero, 0);
                if (bytesNeeded < 0 || bytesNeeded > 1024 * 1024) throw new IOException("Laufende Launcher konnten nicht geprüft werden.");
                // Extra room for processes started between the two calls; for example 8000 needed
                // bytes give a 12096-byte buffer.
                bytesNeeded = Math.Max(4096, bytesNeeded + 4096);
                var buffer = Marshal.AllocHGlobal(bytesNeeded);
                try
                {
                    int bytes = proc_listpids(1, 0, buffer, bytesNeeded);
                    if (bytes < 0 || bytes > bytesNeeded) throw new IOException("Laufende Launcher konnten nicht geprüft werden.");
                    // The buffer is read as 4-byte pids up to the byte count returned;
                    // non-positive entries are skipped.
                    for (int offset = 0; offset + 4 <= bytes; offset += 4)
                    {
                        int pid = Marshal.ReadInt32(buffer, offset);
                        if (pid <= 0) continue;
                        var path = new StringBuilder(4096);
                        // Processes whose path cannot be read, for example ones that already
                        // exited, are skipped.
                        if (proc_pidpath(pid, path, 4096) <= 0) continue;
                        if (Path.GetFileName(path.ToString()) == "PVP4EVER Launcher" || Path.GetFileName(path.ToString()) == "Zenrarex Launcher")
                            result.Add(Tuple.Create(path.ToString(), pid));
                    }
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            return result;
        }

        /// <summary>
        /// Runs inside the prepared new executable. It holds update.lock for the whole run, so a
        /// second helper fails to open it. After the checks it waits until launcher.lock can be
        /// held and no matching launcher runs, checks again, replaces files with a backup, verifies
        /// the installed version, releases launcher.lock, starts the final launcher and waits up to
        /// 45 seconds for ack.xml. Failures write a "failed" status and, when files were moved, try
        /// a rollback.
        /// </summary>
        public static void ApplyUpdate(string jobPath, TimeSpan waitTimeout, CancellationToken cancellation = new CancellationToken())
        {
            LauncherUpdateJob job = null;
            FileStream launcherLock = null;
            // The two lists record each completed move in order so Rollback can undo exactly
            // those; changed marks that replacement finished.
            var oldMoved = new List<string>(); var newPlaced = new List<string>();
            string next = null, backup = null; bool changed = false;
            try
            {
                job = LoadValidatedJob(jobPath);
                if (job.platform != Platform) throw new InvalidDataException("Das Launcher-Paket ist für ein anderes Betriebssystem bestimmt.");
                EnsureUpdateDestination(ValidateInstallation(job.targetExecutable, false));
                // Refuses to run from any executable other than this job's extracted source
                // executable.
                if (!SamePath(Process.GetCurrentProcess().MainModule.FileName, SourceExecutable(job))) throw new InvalidDataException("Nur der vorbereitete neue Launcher darf dieses Update anwenden.");
                EnsureDirectory(UpdatesRoot);
                using (new FileStream(Path.Combine(UpdatesRoot, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                ValidatePreparedPayload(job, cancellation);
                SetStatus(job, "helper-ready", "Updater geprüft. Der bisherige Launcher kann jetzt regulär schließen.");
                // The returned stream stays open so no other launcher can hold launcher.lock while
                // files are swapped.
                launcherLock = WaitForLauncherExit(job, waitTimeout, cancellation);
                // The job, target and payload are checked again because the wait can last minutes
                // and any of them could change meanwhile.
                LoadValidatedJob(job.jobPath);
                EnsureUpdateDestination(ValidateInstallation(job.targetExecutable, false));
                ValidatePreparedPayload(job, cancellation);
                SetStatus(job, "applying", "Launcher wird mit Sicherung der bisherigen Version aktualisiert.");
                if (job.platform == Mac)
                {
                    var targetParent = Path.GetDirectoryName(job.targetRoot);
                    // Hidden sibling names carrying the job id keep staging and backup apart from
                    // other jobs and from the final bundle name.
                    next = Path.Combine(targetParent, ".PVP4EVERLauncher.new-" + job.id + ".app");
                    backup = Path.Combine(targetParent, ".PVP4EVERLauncher.backup-" + job.id + ".app");
                    RequireAbsent(next); RequireAbsent(backup);
                    // When the bundle name changes, the new final location must be free; for the
                    // same name, moving the old bundle to backup frees it.
                    if (!SamePath(job.targetRoot, FinalRoot(job))) RequireAbsent(FinalRoot(job));
                    // The new bundle is copied to a staging name first, each file hash-confirmed,
                    // so the final move is a single rename.
                    CopyTree(Path.Combine(SourceRoot(job), JobArtifact(job).executable.Split('/')[0]), next, cancellation);
                    RestoreBundlePermissions(next);
                    // Each move is recorded right after it succeeds, so a failure between the two
                    // renames rolls back only the first.
                    Directory.Move(job.targetRoot, backup); oldMoved.Add("app");
                    Directory.Move(next, FinalRoot(job)); newPlaced.Add("app");
                }
                else
                {
                    // Staging and backup folders sit inside the install folder, so every entry
                    // move stays within that folder tree.
                    next = Path.Combine(job.targetRoot, ".pvp-launcher-new-" + job.id);
                    backup = Path.Combine(job.targetRoot, ".pvp-launcher-backup-" + job.id);
                    RequireAbsent(next); RequireAbsent(backup);
                    CopyTree(SourceRoot(job), next, cancellation);
                    EnsureDirectory(backup);
                    ReplaceWindowsEntries(job.targetRoot, next, backup, oldMoved, newPlaced, cancellation);
                }
                changed = true;
                // A mismatch here goes to the catch with changed set, which leads to rollback when
                // possible.
                if (ValidateInstallation(FinalExecutable(job), false).version != job.version) throw new InvalidDataException("Die installierte Launcher-Version stimmt nicht mit dem Update überein.");
                SetStatus(job, "starting", "Der neue Launcher wird gestartet und geprüft.");
                // Released before the start so the new launcher is not held off by this lock;
                // nulling it stops catch and finally from disposing it twice.
                launcherLock.Dispose(); launcherLock = null;
                StartFinalLauncher(job);
                var deadline = DateTime.UtcNow.AddSeconds(45); bool acknowledged = false;
                // Polls every 200 ms, about 225 checks within the 45-second window.
                while (DateTime.UtcNow < deadline) { cancellation.ThrowIfCancellationRequested(); if (HasAcknowledgement(job)) { acknowledged = true; break; } Thread.Sleep(200); }
                if (!acknowledged) throw new IOException("Der neue Launcher hat seinen Start nicht bestätigt. Die Sicherung bleibt erhalten.");
                SetStatus(job, "succeeded", "Der Launcher wurde aktualisiert. Die bisherige Version bleibt als Sicherung erhalten.");
                }
            }
            catch (Exception ex)
            {
                if (job != null)
                {
                    // Rollback is considered only when at least one entry was moved or replacement
                    // completed.
                    bool significant = changed || oldMoved.Count > 0 || newPlaced.Count > 0;
                    var detail = "";
                    if (significant)
                    {
                        // Files are rolled back only when launcher.lock can be held and neither
                        // the old nor the final executable is running; otherwise the status text
                        // reports that the backup remains.
                        if (launcherLock == null) launcherLock = TryAcquireLauncherLock();
                        if (launcherLock != null && !IsTargetRunning(job))
                        {
                            try { Rollback(job, next, backup, oldMoved, newPlaced); detail = " Die bisherige Launcher-Version wurde wiederhergestellt."; }
                            catch (Exception rollbackError) { detail = " Die Sicherung wurde beibehalten; Wiederherstellung erforderlich: " + rollbackError.Message; }
                        }
                        else detail = " Der laufende Launcher wurde nicht verändert; die vorherige Version liegt weiterhin als Sicherung vor.";
                    }
                    // A failure to write the status is ignored so the original exception is what
                    // propagates.
                    try { SetStatus(job, "failed", ex.Message + detail); } catch (Exception) { }
                }
                throw;
            }
            finally { if (launcherLock != null) launcherLock.Dispose(); }
        }
        /// <summary>
        /// The timeout must be above zero and at most 10 minutes. Every 250 ms it tries the lock
        /// and returns it only when no target process runs; otherwise it releases the lock and
        /// retries until the deadline, then throws.
        /// </summary>
        static FileStream WaitForLauncherExit(LauncherUpdateJob job, TimeSpan timeout, CancellationToken cancellation)
        {
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(10)) throw new ArgumentOutOfRangeException("timeout");
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                cancellation.ThrowIfCancellationRequested();
                var acquired = TryAcquireLauncherLock();
                if (acquired != null) { if (!IsTargetRunning(job)) return acquired; acquired.Dispose(); }
                Thread.Sleep(250);
            }
            throw new IOException("Der bisherige Launcher ist noch geöffnet. Bitte normal schließen und das Update erneut starten.");
        }
        /// <summary>
        /// Opens launcher.lock exclusively; an IOException, such as another process holding it,
        /// returns null, and the caller owns a returned stream.
        /// </summary>
        static FileStream TryAcquireLauncherLock()
        {
            EnsureDirectory(GetLauncherCacheRoot());
            var path = Path.Combine(GetLauncherCacheRoot(), "launcher.lock"); RejectLinks(path);
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
        }
        /// <summary>
        /// Both the old and the final executable paths count, because on macOS they differ when the
        /// bundle name changes.
        /// </summary>
        static bool IsTargetRunning(LauncherUpdateJob job)
        {
            return RunningLaunchers().Any(item => SamePath(item.Item1, job.targetExecutable) || SamePath(item.Item1, FinalExecutable(job)));
        }
        /// <summary>
        /// For each Windows entry name plus two legacy names, an existing old entry moves into the
        /// backup and then an existing new entry moves into its place; names absent on either side
        /// are skipped, so legacy-named files of an older install end up only in the backup.
        /// </summary>
        static void ReplaceWindowsEntries(string target, string next, string backup, List<string> movedOld, List<string> placedNew, CancellationToken cancellation)
        {
            var entries = WindowsEntries.Concat(new[] { "ZenrarexLauncher.exe", "ZenrarexLauncher_Data" });
            foreach (var name in entries)
            {
                cancellation.ThrowIfCancellationRequested();
                var old = Path.Combine(target, name); var fresh = Path.Combine(next, name); var saved = Path.Combine(backup, name);
                RejectLinks(old); RejectLinks(fresh); RejectLinks(saved);
                if (File.Exists(old) || Directory.Exists(old)) { MoveEntry(old, saved); movedOld.Add(name); }
                if (File.Exists(fresh) || Directory.Exists(fresh)) { MoveEntry(fresh, old); placedNew.Add(name); }
            }
        }
        static void Rollback(LauncherUpdateJob job, string next, string backup, List<string> movedOld, List<string> placedNew)
        {
            if (job.platform == Mac)
            {
                // Rollback may remove only the freshly placed bundle and return the
                // exact bundle preserved before replacement. The user-data root is
                // never enumerated or touched by this code.
                if (placedNew.Contains("app") && Directory.Exists(FinalRoot(job)))
                {
                    var failed = FinalRoot(job) + ".failed-" + job.id;
                    RequireAbsent(failed);
                    Directory.Move(FinalRoot(job), failed);
                }
                if (movedOld.Contains("app") && Directory.Exists(backup)) Directory.Move(backup, job.targetRoot);
                return;
            }
            // Windows: replaced entries move in reverse order into a job-specific failed folder,
            // then backed-up entries return in reverse order to their original names.
            var failedEntries = Path.Combine(job.targetRoot, ".pvp-launcher-failed-" + job.id); EnsureDirectory(failedEntries);
            foreach (var name in placedNew.AsEnumerable().Reverse())
            {
                var current = Path.Combine(job.targetRoot, name);
                if (File.Exists(current) || Directory.Exists(current)) MoveEntry(current, Path.Combine(failedEntries, name));
            }
            foreach (var name in movedOld.AsEnumerable().Reverse()) MoveEntry(Path.Combine(backup, name), Path.Combine(job.targetRoot, name));
        }
        /// <summary>
        /// macOS goes through /usr/bin/open with -n and the bundle path, so a new instance starts
        /// even if one already runs; Windows starts the executable directly from its folder. The
        /// process handle is disposed at once, which releases only the handle.
        /// </summary>
        static void StartFinalLauncher(LauncherUpdateJob job)
        {
            var start = job.platform == Mac ? new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false } : new ProcessStartInfo(FinalExecutable(job)) { WorkingDirectory = FinalRoot(job), UseShellExecute = false };
            if (job.platform == Mac) { start.ArgumentList.Add("-n"); start.ArgumentList.Add(FinalRoot(job)); start.ArgumentList.Add("--args"); }
            start.ArgumentList.Add("-launcher-update-ack"); start.ArgumentList.Add(job.jobPath);
            var process = Process.Start(start); if (process == null) throw new IOException("Der neue Launcher konnte nicht gestartet werden.");
            process.Dispose();
        }

        /// <summary>
        /// Called by a starting launcher; without the ack switch it returns at once. Otherwise the
        /// process's own executable must equal both the passed path and the job's final executable,
        /// and the versions must match exactly, before ack.xml is written into the job folder for
        /// HasAcknowledgement.
        /// </summary>
        public static void ConfirmAppliedUpdate(string executablePath, string currentVersion)
        {
            var path = CommandLineValue("-launcher-update-ack");
            if (path == null) return;
            // Target verification is skipped because the installation has already been replaced,
            // so the pinned hashes of the old files no longer match.
            var job = LoadValidatedJob(path, false);
            var current = Process.GetCurrentProcess().MainModule.FileName;
            if (!SamePath(executablePath, current) || !SamePath(current, FinalExecutable(job)) || currentVersion != job.version) throw new InvalidDataException("Der gestartete Launcher passt nicht zum Update-Auftrag.");
            WriteXml(Path.Combine(JobDirectory(job), "ack.xml"), new LauncherUpdateAcknowledgement { id = job.id, executable = current, version = currentVersion, processId = Process.GetCurrentProcess().Id });
        }
        /// <summary>
        /// An acknowledgement counts only when id, executable path and version match the job and
        /// the pid is positive.
        /// </summary>
        static bool HasAcknowledgement(LauncherUpdateJob job)
        {
            var path = Path.Combine(JobDirectory(job), "ack.xml");
            if (!File.Exists(path)) return false;
            var ack = ReadXml<LauncherUpdateAcknowledgement>(path, 8192);
            return ack.id == job.id && SamePath(ack.executable, FinalExecutable(job)) && ack.version == job.version && ack.processId > 0;
        }
        /// <summary>
        /// Returns the argument after key, or null when key is absent. Throws if key appears twice,
        /// is the last argument, or is followed by a value starting with "-"; for example [exe,
        /// "-launcher-update-ack", "/p/job.xml"] gives "/p/job.xml".
        /// </summary>
        public static string CommandLineValue(string key)
        {
            var args = Environment.GetCommandLineArgs(); string result = null;
            for (int i = 0; i < args.Length; i++) if (args[i] == key)
                { if (result != null || i + 1 >= args.Length || args[i + 1].StartsWith("-", StringComparison.Ordinal)) throw new InvalidDataException("Ungültige Launcher-Update-Startparameter."); result = args[++i]; }
            return result;
        }
        /// <summary>
        /// Also rejects links on the path, so an existing link or one above the path throws before
        /// the existence test.
        /// </summary>
        static void RequireAbsent(string path) { RejectLinks(path); if (File.Exists(path) || Directory.Exists(path)) throw new IOException("Ein vorbereiteter Update- oder Sicherungsordner ist bereits vorhanden."); }
        /// <summary>
        /// The source's type decides between Directory.Move and File.Move; both fail if the target
        /// already exists.
        /// </summary>
        static void MoveEntry(string source, string target) { RejectLinks(source); RejectLinks(target); if (Directory.Exists(source)) Directory.Move(source, target); else File.Move(source, target); }
        /// <summary>
        /// The destination must not exist. All folders are created before files, and each relative
        /// path comes from cutting the source prefix plus one separator, so source /a/b and file
        /// /a/b/c/d give c/d. Every copied file is re-hashed against its source.
        /// </summary>
        static void CopyTree(string source, string destination, CancellationToken cancellation)
        {
            RejectLinks(source); RequireAbsent(destination); EnsureDirectory(destination);
            foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories)) { cancellation.ThrowIfCancellationRequested(); RejectLinks(dir); EnsureDirectory(SafeChild(destination, dir.Substring(source.Length + 1))); }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) { cancellation.ThrowIfCancellationRequested(); RejectLinks(file); var target = SafeChild(destination, file.Substring(source.Length + 1)); CopyFile(file, target, cancellation); if (Hash(file, cancellation) != Hash(target, cancellation)) throw new IOException("Die kopierten Launcher-Dateien konnten nicht bestätigt werden."); }
        }
        /// <summary>
        /// Same permission pass as RestoreMacPermissions, but on the copied bundle, with the
        /// executable name read from its Info.plist and limited to the two known names.
        /// </summary>
        static void RestoreBundlePermissions(string bundle)
        {
            var executable = ReadPlist(Path.Combine(bundle, "Contents", "Info.plist"), "CFBundleExecutable");
            if (executable != "PVP4EVER Launcher" && executable != "Zenrarex Launcher") throw new InvalidDataException("Unbekannte Launcher-Startdatei.");
            SetExecutable(Path.Combine(bundle, "Contents", "MacOS", executable));
            foreach (var file in Directory.GetFiles(Path.Combine(bundle, "Contents"), "*", SearchOption.AllDirectories))
                if (file.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)) SetExecutable(file);
        }
        /// <summary>
        /// Used only through SetExecutable.
        /// </summary>
        [DllImport("libc", SetLastError = true)] static extern int chmod(string path, int mode);
        [DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr objc_getClass(string name);
        [DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr sel_registerName(string name);
        /// <summary>
        /// objc_msgSend is bound under several names, each with the argument and return types one
        /// call site needs.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr Objc(IntPtr target, IntPtr selector);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr ObjcArg(IntPtr target, IntPtr selector, IntPtr arg);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr ObjcString(IntPtr target, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern UIntPtr ObjcCount(IntPtr target, IntPtr selector);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr ObjcIndex(IntPtr target, IntPtr selector, UIntPtr index);
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern int ObjcPid(IntPtr target, IntPtr selector);
        /// <summary>
        /// libproc calls for the pid scan in RunningLaunchers: the pid list and each pid's
        /// executable path.
        /// </summary>
        [DllImport("/usr/lib/libproc.dylib")] static extern int proc_listpids(uint type, uint typeinfo, IntPtr buffer, int bufferSize);
        [DllImport("/usr/lib/libproc.dylib")] static extern int proc_pidpath(int pid, StringBuilder buffer, uint bufferSize);
    }
}
