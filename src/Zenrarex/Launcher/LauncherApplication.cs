/*
 * Runs a desktop launcher inside Unity: a component created before any scene loads checks a game
 * release manifest and a launcher manifest, downloads and installs game builds into a per-user
 * cache, can replace the launcher through a helper process, and starts the installed game.
 * Downloads and polling run in coroutines on the main thread. Installation and launcher
 * preparation run in Task.Run workers that report progress through two fields guarded by
 * progressLock. One busy flag keeps CheckForUpdates, InstallOrUpdate and UpdateLauncher from
 * overlapping, and OnGUI picks its buttons from that flag, the manifests and the installed state.
 * Patch notes come from a bundled resource first and are replaced by an online copy for the
 * released version.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using IxdeVio.Updates;
using Debug = UnityEngine.Debug;

namespace Zenrarex.Launcher {
public sealed class LauncherApplication : MonoBehaviour {
    /// <summary>
    /// Size cap shared by both manifest requests. A request is aborted once its downloadedBytes
    /// passes this value, and a finished response above it is treated as a failed check.
    /// </summary>
    private const long MaximumManifestBytes = 1024 * 1024;
    /// <summary>
    /// status, detail and error feed the right-hand panel, and a non-empty error is shown instead
    /// of detail. A null platform means an unsupported system and makes every operation return at
    /// once.
    /// </summary>
    private string platform, cache, stateFile, status = "Launcher wird gestartet …", detail = "", error = "";
    private string launcherUpdateNotice = "", launcherUpdateError = "", launcherUpdateLocationHint = "";
    /// <summary>
    /// installed comes from installed.json or its backup. release and artifact are the validated
    /// server manifest and its entry for this platform. IsCurrent compares installed against these
    /// two.
    /// </summary>
    private InstalledGame installed; private ReleaseManifest release; private ReleaseArtifact artifact;
    /// <summary>
    /// request points at whichever transfer is running, so CancelOperation can abort it and OnGUI
    /// can show byte counts. launcherRequest is set only during an update check.
    /// </summary>
    private UnityWebRequest request, launcherRequest;
    private LauncherUpdateManifest launcherRelease;
    private LauncherUpdateArtifact launcherArtifact;
    private LauncherInstallation launcherTarget;
    /// <summary>
    /// selfUpdating makes the progress view use the launcher artifact size. launcherPreparing and
    /// helperHandoff hide the cancel button. Once helperHandoff is set, UpdateLauncher's finally
    /// leaves busy set and LaunchGame refuses to start the game.
    /// </summary>
    private bool selfUpdating, launcherPreparing, helperHandoff;
    /// <summary>
    /// Guards workerProgress and workerStatus, which worker callbacks write and coroutines read
    /// once per frame.
    /// </summary>
    private readonly object progressLock = new object();
    /// <summary>
    /// cancellation exists only while an install or launcher update runs. instanceLock is opened
    /// with FileShare.None and held until OnDestroy, so a second instance cannot open the same lock
    /// file.
    /// </summary>
    private CancellationTokenSource cancellation; private Task installation; private FileStream instanceLock;
    private bool busy, launcherTooOld, cancelled; private float progress; private long receivedBytes;
    private float workerProgress; private string workerStatus;
    private Texture2D background;
    private Font fantasyFont;
    private GUIStyle titleStyle, headingStyle, bodyStyle, mutedStyle, smallStyle, buttonStyle, versionStyle;
    /// <summary>
    /// Cleanup task from StartCacheMaintenance. Both the update check and the install wait until it
    /// completes before they continue.
    /// </summary>
    private Task cacheMaintenance;
    /// <summary>
    /// Runs before the first scene loads, so no scene object is needed. It creates the host only
    /// when the process is not in apply mode and no LauncherApplication exists yet, which keeps the
    /// component to one instance.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot() {
        if (LauncherUpdateBootstrap.IsApplyMode || FindFirstObjectByType<LauncherApplication>() != null) return;
        GameObject host = new("PVP4EVER Launcher"); host.AddComponent<LauncherApplication>();
    }
    private void Awake() {
        // In apply mode the component switches itself off, and OnGUI checks the same flag, so
        // nothing of the launcher UI runs.
        if (LauncherUpdateBootstrap.IsApplyMode) { enabled = false; return; }
        // runInBackground keeps coroutines and transfers going while the window is unfocused. The
        // 30 fps cap with vsync off also sets how often the wait loops poll.
        Application.runInBackground = true;
        Application.targetFrameRate = 30; QualitySettings.vSyncCount = 0;
        // Editor and player runtimes of Windows and macOS map to the two LauncherRelease
        // constants. Any other runtime gives null, which the check below turns into the
        // unsupported message.
        platform = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor ? LauncherRelease.Windows :
                   Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? LauncherRelease.Mac : null;
        // Patch notes load before the platform check, so the left panel has content even on an
        // unsupported system or without a network.
        LoadBundledPatchNotes();
        // A camera with cullingMask 0 renders no objects and only clears to a dark colour; OnGUI
        // draws everything else on top.
        if (Camera.main == null) { Camera launcherCamera = new GameObject("Launcher Background").AddComponent<Camera>(); launcherCamera.tag = "MainCamera"; launcherCamera.clearFlags = CameraClearFlags.SolidColor; launcherCamera.backgroundColor = new Color(.018f, .025f, .045f); launcherCamera.cullingMask = 0; }
        if (platform == null) { status = "Betriebssystem nicht unterstützt"; error = "Dieser Launcher ist für Windows und macOS vorgesehen."; return; }
        cache = LauncherUpdateCore.GetLauncherCacheRoot(); stateFile = Path.Combine(cache, "installed.json");
        // The cache is prepared first, then the lock file is opened exclusively. If another
        // instance holds it, the FileStream constructor throws and startup stops with the
        // close-other-instance message. The installed state falls back to the .backup copy when
        // the main file is missing, unreadable or does not describe an installed build.
        try { PackageInstaller.PrepareCache(cache); instanceLock = new FileStream(Path.Combine(cache, "launcher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); installed = ReadInstalled(stateFile) ?? ReadInstalled(stateFile + ".backup"); }
        catch (Exception exception) { Debug.LogWarning("Launcher installation state: " + exception.Message); status = "Launcher kann nicht gestartet werden"; error = "Schließe eine eventuell bereits geöffnete Launcher-Instanz und prüfe die Schreibrechte deines Benutzerordners."; return; }
        // A failure here only disables self-update and sets a notice; game updates keep working.
        RegisterSelfUpdateTarget();
        // Cleanup starts before the update check, and the check waits for it.
        StartCacheMaintenance();
        StartCoroutine(CheckForUpdates());
    }
    private void StartCacheMaintenance() {
        // Does nothing without an installation or while a previous cleanup still runs, so at most
        // one cleanup task exists at a time.
        if (installed == null || cacheMaintenance is { IsCompleted:false }) return;
        // The local copy keeps the worker on the installation it started with, even if installed
        // is replaced later.
        InstalledGame activeInstallation = installed;
        cacheMaintenance = Task.Run(() => PackageInstaller.CleanOldVersions(cache, activeInstallation));
    }
    private void RegisterSelfUpdateTarget() {
        try {
            // MainModule.FileName is the path of the running executable. Process queries can raise
            // Win32Exception, which is why it appears in the catch filter.
            string currentExecutable = Process.GetCurrentProcess().MainModule.FileName;
            // LauncherRelease.Version serves this acknowledgement, the update checks and the footer.
            // It has to match the build identity in StreamingAssets/launcher-identity.txt.
            LauncherUpdateCore.ConfirmAppliedUpdate(currentExecutable, LauncherRelease.Version);
            // Registration follows the confirmation. A null result from ValidateInstallation means
            // there is no self-update target, which is shown as a notice and not as an error.
            LauncherUpdateCore.RegisterCurrentInstallation(currentExecutable);
            launcherTarget = LauncherUpdateCore.ValidateInstallation(currentExecutable);
            if (launcherTarget == null) launcherUpdateError = "Selbstupdate nicht verfügbar · Spielupdates bleiben möglich.";
            else RefreshLauncherUpdateDestination();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
            Debug.LogWarning("Launcher self-update registration: " + exception.Message);
            launcherUpdateError = "Selbstupdate nicht verfügbar · Spielupdates bleiben möglich.";
        }
    }
    /// <summary>
    /// Returns whether the launcher location accepts an update. Success clears both the hint and
    /// the error, so a later check can recover after the user moves the launcher. A non-empty hint
    /// blocks CanUpdateLauncher, and CheckForUpdates shows it in place of detail.
    /// </summary>
    private bool RefreshLauncherUpdateDestination() {
        if (launcherTarget == null) return false;
        try {
            LauncherUpdateCore.EnsureUpdateDestination(launcherTarget);
            launcherUpdateLocationHint = "";
            launcherUpdateError = "";
            return true;
        }
        catch (LauncherUpdateLocationException exception) {
            // The exception text is shown to the user as the hint.
            launcherUpdateLocationHint = exception.Message;
            launcherUpdateError = "Selbstupdate am aktuellen Startort nicht möglich.";
            return false;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) {
            // Other I/O failures get a generic hint, which blocks self-update in the same way.
            Debug.LogWarning("Launcher destination check: " + exception.Message);
            launcherUpdateLocationHint = "Launcher-Dateien prüfen oder den aktuellen Launcher neu herunterladen. Deine Spielinstallation bleibt erhalten.";
            launcherUpdateError = "Selbstupdate am aktuellen Startort nicht möglich.";
            return false;
        }
    }
    /// <summary>
    /// Returns null instead of throwing for any unusable file: missing, over 16 KiB, a reparse
    /// point, written for another platform, or rejected by PackageInstaller.IsInstalled. Callers
    /// treat null as not installed.
    /// </summary>
    private InstalledGame ReadInstalled(string path) {
        try {
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
            InstalledGame game = JsonUtility.FromJson<InstalledGame>(File.ReadAllText(path)); return game != null && game.platform == platform && PackageInstaller.IsInstalled(cache, game) ? game : null;
        } catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Fetches both manifests in parallel. A failed launcher manifest only changes the launcher
    /// notice, while a failed game manifest ends the check through FinishFailure.
    /// </summary>
    private IEnumerator CheckForUpdates() {
        if (busy || platform == null) yield break;
        if (instanceLock == null) yield break;
        // The destination is checked again on every run, so the hint follows the launcher's
        // current location.
        RefreshLauncherUpdateDestination();
        // busy is set before waiting for cleanup, so the progress view replaces the buttons in the
        // meantime, and a cancel pressed during the wait stops the check below.
        busy = true; cancelled = false;
        while (cacheMaintenance is { IsCompleted:false }) yield return null;
        // Launcher results from an earlier check are cleared, so a stale launcher offer cannot
        // survive a new check.
        error = ""; progress = 0; receivedBytes = 0; launcherRelease = null; launcherArtifact = null; launcherUpdateNotice = ""; status = "Suche nach Updates"; detail = "Spiel und Launcher werden geprüft. Deine Installation bleibt erhalten.";
        using UnityWebRequest download = UnityWebRequest.Get("https://updates.example/downloads/testing/latest.json");
        using UnityWebRequest launcherDownload = UnityWebRequest.Get("https://updates.example/downloads/testing/launcher-branded-latest.json");
        // Both requests get a 25 second timeout. With redirectLimit 0, a redirect response ends
        // the request as an error.
        request = download; request.timeout = launcherDownload.timeout = 25; request.redirectLimit = launcherDownload.redirectLimit = 0; launcherRequest = launcherDownload;
        UnityWebRequestAsyncOperation gameOperation = download.SendWebRequest(), launcherOperation = launcherDownload.SendWebRequest();
        // Polls once per frame and aborts each request on cancel or when it passes the size cap.
        // Both requests share the cancelled flag set by CancelOperation.
        while (!gameOperation.isDone || !launcherOperation.isDone) { if (cancelled || request.downloadedBytes > MaximumManifestBytes) request.Abort(); if (cancelled || launcherRequest.downloadedBytes > MaximumManifestBytes) launcherRequest.Abort(); yield return null; }
        // A cancel ends the check before any parsing, and FinishFailure clears busy.
        if (cancelled) { FinishFailure("Prüfung abgebrochen."); request = null; launcherRequest = null; yield break; }
        // The size is checked again because the loop only samples between frames, so a transfer
        // that finishes within one frame is not caught there.
        if (launcherDownload.result == UnityWebRequest.Result.Success && launcherDownload.downloadedBytes <= MaximumManifestBytes) {
            // Only a newer version is kept, so launcherRelease stays null when the launcher is
            // current or the manifest is rejected; it was cleared above. The artifact for this
            // platform supplies the size shown in the notice.
            try { LauncherUpdateManifest latest = JsonUtility.FromJson<LauncherUpdateManifest>(launcherDownload.downloadHandler.text); LauncherUpdateCore.ValidateManifest(latest, platform); if (LauncherUpdateCore.IsNewer(latest.version, LauncherRelease.Version)) { launcherRelease = latest; launcherArtifact = LauncherUpdateCore.FindArtifact(latest, platform); launcherUpdateNotice = "Launcher " + latest.version + " verfügbar · " + FormatBytes(launcherArtifact.bytes); } }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException) { Debug.LogWarning("Launcher update manifest: " + exception.Message); launcherUpdateNotice = "Launcher-Prüfung fehlgeschlagen · Spielupdates bleiben möglich."; }
        } else launcherUpdateNotice = "Launcher-Updateprüfung gerade nicht erreichbar.";
        // The message adds that the installed version can still be started when an installation
        // exists. busy is cleared here as well.
        if (download.result != UnityWebRequest.Result.Success || download.downloadedBytes > MaximumManifestBytes) { FinishFailure("Der Downloadserver ist gerade nicht erreichbar. Du kannst es erneut versuchen." + (installed != null ? " Deine installierte Version lässt sich weiterhin starten." : "")); request = null; launcherRequest = null; busy = false; yield break; }
        try {
            ReleaseManifest latest = JsonUtility.FromJson<ReleaseManifest>(download.downloadHandler.text);
            // artifact is this platform's entry in the validated manifest.
            PackageInstaller.ValidateManifest(latest, platform); release = latest; artifact = latest.artifacts.First(item => item.platform == platform);
            // Patch notes for the new version load in their own coroutine and do not delay the
            // check.
            RefreshPatchNotes(latest.version);
            // Uses System.Version ordering. For example, a minimum of "2.1" against a launcher at
            // "2.0.5" compares minor 1 with 0, so launcherTooOld becomes true.
            launcherTooOld = !string.IsNullOrEmpty(release.minLauncherVersion) && new Version(release.minLauncherVersion) > new Version(LauncherRelease.Version);
            // Status priority: a launcher update comes first, then an up-to-date game, then no
            // installation, then a game update. With a game installed and a newer build but no
            // launcher update, the status reads as a new game version being available.
            status = launcherTooOld || CanUpdateLauncher ? "Neue Launcher-Version erforderlich" : IsCurrent ? "Dein Spiel ist aktuell" : installed == null ? "Bereit zur Installation" : "Neue Spielversion verfügbar";
            // A location hint overrides every other detail text, so the user sees why self-update
            // is blocked.
            detail = !string.IsNullOrEmpty(launcherUpdateLocationHint) ? launcherUpdateLocationHint : launcherTooOld || CanUpdateLauncher ? (CanUpdateLauncher ? "Aktualisiere zuerst den Launcher. Danach kannst du die neue Spielversion installieren." : "Bitte lade den aktuellen Launcher über deinen Download-Link herunter.") :
                    IsCurrent ? "Du kannst die Arena jetzt starten." : "Version " + release.version + " · " + FormatBytes(artifact.bytes);
        } catch (Exception exception) when (exception is ArgumentException or InvalidDataException) { FinishFailure(exception.Message); }
        request = null; launcherRequest = null; busy = false;
    }
    private bool LauncherUpdateAvailable => launcherRelease != null && launcherArtifact != null;
    /// <summary>
    /// Besides a newer manifest, this needs a validated target and no location hint.
    /// </summary>
    private bool CanUpdateLauncher => LauncherUpdateAvailable && launcherTarget != null && string.IsNullOrEmpty(launcherUpdateLocationHint);
    /// <summary>
    /// Both the build and the package hash must match, so a repackaged archive under the same build
    /// id still counts as outdated.
    /// </summary>
    private bool IsCurrent => installed != null && release != null && artifact != null && installed.build == release.build && installed.packageSha256 == artifact.sha256;
    /// <summary>
    /// Downloads the artifact, installs it on a worker, then rereads the written state. The method
    /// yields while it runs, and OnGUI shows progress from the shared fields.
    /// </summary>
    private IEnumerator InstallOrUpdate() {
        if (busy || release == null || artifact == null || platform == null) yield break;
        // Without the lock file the launcher stops before touching the cache and explains the
        // blocked start.
        if (instanceLock == null) {
            status = "Launcher ist im Start blockiert";
            detail = "Es wurde keine Verbindung zur Spielinstallation begonnen.";
            error = "Prüfe, ob Antivirensoftware den Launcher oder seinen Versionsordner blockiert.";
            yield break;
        }
        while (cacheMaintenance is { IsCompleted:false }) yield return null;
        busy = true; cancelled = false; error = ""; progress = 0; receivedBytes = 0;
        // A fresh GUID per attempt keeps archives from earlier attempts apart. The finally block
        // deletes this file.
        string download = Path.Combine(cache, "downloads", release.build + "-" + Guid.NewGuid().ToString("N") + ".zip");
        cancellation = new CancellationTokenSource(); CancellationToken token = cancellation.Token;
        // Local copies keep the worker and the state it writes tied to the release chosen when the
        // install began.
        ReleaseManifest installingRelease = release; ReleaseArtifact installingArtifact = artifact; InstalledGame previous = installed;
        try {
            status = "Lade " + installingRelease.version; detail = "Die Datei wird bei Bedarf vollständig geprüft. Bei Abbruch bleibt dein Spiel unverändert.";
            // Download does not throw on failure. A missing or short file is left for the worker
            // to report.
            yield return Download(installingArtifact.url, download, installingArtifact.bytes);
            // The worker thread reports through this callback. The loop below reads the same
            // fields on the main thread under the same lock. The state is written only after the
            // install succeeded; previousBuild names the build before it, so cleanup keeps that one.
            installation = Task.Run(() => { PackageInstaller.Install(download, cache, installingRelease, installingArtifact, token, (value, text) => {
                lock (progressLock) { workerProgress = value; workerStatus = text; }
            });
            // Example for previousBuild: moving from build 41 to 42 stores 41. Reinstalling 42
            // over 42 keeps the old value of previousBuild, so a repair does not replace it with
            // the same build.
            PackageInstaller.WriteAtomic(stateFile, JsonUtility.ToJson(new InstalledGame { version = installingRelease.version, build = installingRelease.build, platform = installingArtifact.platform, executable = installingArtifact.executable, packageSha256 = installingArtifact.sha256, previousBuild = previous == null ? null : previous.build != installingRelease.build ? previous.build : previous.previousBuild })); });
            while (!installation.IsCompleted) {
                lock (progressLock) {
                    // Lerp by 0.03 each frame closes 3 percent of the remaining gap. Going from 0
                    // toward 1, the bar shows 0.03 after one frame and about 0.06 after two.
                    progress = Mathf.Lerp(progress, workerProgress, .03f);
                    // Each worker message is consumed once and set back to null, so detail changes
                    // only when a new message arrives.
                    if (workerStatus != null) { detail = workerStatus; workerStatus = null; }
                }
                yield return null;
            }
            // Only the first inner exception is used. Branch order matters: cancellation is
            // checked first, and the HResult-specific branch has to come before the generic
            // IOException branch, because that failure is also an IOException.
            if (installation.Exception != null) { Exception failure = installation.Exception.InnerExceptions[0]; Debug.LogWarning("Launcher installation: " + failure); string message = cancelled || failure is OperationCanceledException ? "Installation abgebrochen."
                : failure is CryptographicException ? "Der Download wurde abgelehnt, weil die Prüfsumme nicht stimmt. Deine vorhandene Version bleibt erhalten."
                : failure is InvalidDataException ? "Das Update-Archiv ist unvollständig. Deine vorhandene Version bleibt erhalten."
                : failure is UnauthorizedAccessException ? "Der Launcher konnte nicht auf den gewählten Ordner schreiben. Wähle im Launcher einen beschreibbaren Ordner."
                : failure is IOException && (uint)failure.HResult == 0x80070070 ? "Zu wenig freier Speicherplatz. Dein vorhandenes Spiel wurde nicht verändert."
                : failure is IOException ? "Der Download wurde unterbrochen oder blockiert. Prüfe Internet, Antivirensoftware und beschreibbaren Launcher-Ordner."
                : "Wähle einen freien, beschreibbaren Ordner und versuche es erneut. Dein vorhandenes Spiel wurde nicht verändert. Im Testmodus bekommst du das Debug-Update genauer angezeigt.";
                // A cancel shows no diagnostic hint; other failures add one from
                // LauncherDiagnostics.Safe.
                if (!cancelled) message += " Hinweis: " + LauncherDiagnostics.Safe(failure);
                FinishFailure(message);
            } else { installed = ReadInstalled(stateFile); status = "Spiel bereit zum Start"; detail = "Version " + release.version + " ist installiert."; error = ""; StartCacheMaintenance(); }
        } finally {
            // Runs after success and after failure. The temporary archive is removed, an
            // IOException during deletion is ignored, and busy is cleared last.
            request = null; installation = null;
            cancellation?.Dispose(); cancellation = null;
            try { if (File.Exists(download)) File.Delete(download); } catch (IOException) { }
            busy = false;
        }
    }
    /// <summary>
    /// Downloads the launcher package, prepares an update job on a worker, starts the apply helper
    /// and quits. Each failure stage reports through FinishFailure and leaves the game installation
    /// alone.
    /// </summary>
    private IEnumerator UpdateLauncher() {
        if (busy || launcherRelease == null || launcherArtifact == null || launcherTarget == null) yield break;
        // selfUpdating switches the byte display to the launcher artifact size.
        busy = true; cancelled = false; error = ""; progress = 0; receivedBytes = 0; launcherPreparing = false; selfUpdating = true;
        string download = Path.Combine(cache, "launcher-downloads", launcherRelease.version + "-" + Guid.NewGuid().ToString("N") + ".zip");
        cancellation = new CancellationTokenSource(); CancellationToken token = cancellation.Token;
        LauncherUpdateManifest updatingRelease = launcherRelease; LauncherUpdateArtifact updatingArtifact = launcherArtifact; LauncherInstallation updatingTarget = launcherTarget;
        try {
            status = "Lade Launcher " + launcherRelease.version; detail = "Die geprüfte Datei wird verifiziert. Die Vorschau im Extractor wird dabei nicht verändert.";
            yield return Download(updatingArtifact.url, download, updatingArtifact.bytes);
            // From here the cancel button is hidden, though the token still reaches PrepareUpdate.
            launcherPreparing = true;
            Task<LauncherUpdateJob> preparation = Task.Run(() => LauncherUpdateCore.PrepareUpdate(download, updatingRelease, updatingArtifact, updatingTarget, token, (value, text) => {
                lock (progressLock) { workerProgress = value; workerStatus = text; }
            }));
            while (!preparation.IsCompleted) {
                lock (progressLock) { progress = Mathf.Lerp(progress, workerProgress, .03f); if (workerStatus != null) { detail = workerStatus; workerStatus = null; } }
                yield return null;
            }
            if (preparation.Exception != null) { Exception failure = preparation.Exception.InnerExceptions[0]; Debug.LogWarning("Launcher update preparation: " + failure); FinishFailure(cancelled || failure is OperationCanceledException ? "Launcher-Update abgebrochen." : "Der Launcher wurde nicht ersetzt. Deine Spielversion bleibt unverändert. Wenn der Download-Link nicht mehr stimmt, lade den aktuellen Launcher über deinen Download-Link.\n\nDetails: " + LauncherDiagnostics.SafeMessage(failure)); yield break; }
            // Starting the helper also runs on a worker, and the loop below keeps the UI drawing
            // meanwhile.
            Task<Process> handoff = Task.Run(() => LauncherUpdateCore.LaunchApplyHelper(preparation.Result));
            // The bar approaches 0.985 and never shows completion before the launcher quits.
            while (!handoff.IsCompleted) { progress = Mathf.Lerp(progress, .985f, .02f); status = "Launcher wird gewechselt"; detail = "Der neue Launcher startet sofort hinter diesem Dialog."; yield return null; }
            // Only the first inner exception is logged and shown.
            if (handoff.Exception != null) { Debug.LogWarning("Launcher update handoff: " + handoff.Exception.InnerExceptions[0]); FinishFailure("Der Launcher-Wechsel wurde von Windows nicht bestätigt. Deine Spielinstallation bleibt unverändert.\n\nDetails: " + LauncherDiagnostics.SafeMessage(handoff.Exception.InnerExceptions[0])); yield break; }
            using Process helper = handoff.Result;
            // Set before Quit so the finally block leaves busy and selfUpdating set. The UI then
            // shows the restart text and LaunchGame refuses to run.
            helperHandoff = true;
            Application.Quit(); enabled = false;
        } finally {
            request = null; installation = null; launcherPreparing = false;
            cancellation?.Dispose(); cancellation = null;
            try { if (File.Exists(download)) File.Delete(download); } catch (IOException) { }
            // After a completed handoff, busy stays true, so no other operation can start while
            // the application quits.
            if (!helperHandoff) { busy = false; selfUpdating = false; }
        }
    }
    /// <summary>
    /// Loads the artifact into path for the worker that follows, with request set while it runs.
    /// The worker verifies the file, so its messages also cover a failed, short or cancelled
    /// download.
    /// </summary>
    private IEnumerator Download(string url, string path, long bytes) {
        // If the URL is rejected or the folder cannot be created, the method returns without a
        // file, and the following worker reports the failure.
        try { url = LauncherUpdateCore.DownloadUrl(url); Directory.CreateDirectory(Path.GetDirectoryName(path)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { Debug.LogWarning("Launcher download: " + exception.Message); yield break; }
        using UnityWebRequest download = UnityWebRequest.Get(url); request = download;
        // removeFileOnAbort deletes the partial file when the request is aborted.
        download.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };
        UnityWebRequestAsyncOperation operation = download.SendWebRequest();
        // Aborts on cancel or when more bytes arrive than the manifest states. For example, with
        // 100 MB expected, the transfer stops once 100 MB plus one byte have arrived, and the
        // partial file is removed.
        while (!operation.isDone) { receivedBytes = (long)download.downloadedBytes; if (cancelled || download.downloadedBytes > (ulong)bytes) download.Abort(); yield return null; }
        request = null;
    }
    /// <summary>
    /// Clears busy and chooses the status by whether an installation exists, so the UI goes back to
    /// its button view.
    /// </summary>
    private void FinishFailure(string message) { busy = false; status = installed != null ? "Installierte Version verfügbar" : "Noch nicht installiert"; detail = ""; error = message; }
    /// <summary>
    /// The flag is set first so coroutine loops see it. Then the worker token is cancelled and both
    /// requests are aborted. With nothing running, only the flag changes.
    /// </summary>
    private void CancelOperation() { cancelled = true; if (cancellation != null) cancellation.Cancel(); if (request != null) request.Abort(); if (launcherRequest != null) launcherRequest.Abort(); }
    private void LaunchGame() {
        // IsInstalled is checked again at every launch, so a build removed from disk shows the
        // reinstall message instead of a failed start.
        if (busy || helperHandoff || installed == null || !PackageInstaller.IsInstalled(cache, installed)) { error = "Die Spielinstallation ist unvollständig. Bitte erneut installieren."; return; }
        try {
            // Each build lives under Games/<build> in the cache, the same build id recorded in the
            // state file.
            string contentRoot = Path.Combine(cache, "Games", installed.build);
            // On Windows the executable starts directly, with the build folder as working
            // directory.
            if (platform == LauncherRelease.Windows) Process.Start(new ProcessStartInfo { FileName = Path.Combine(contentRoot, "Zenrarex.exe"), WorkingDirectory = contentRoot, UseShellExecute = false });
            else {
                // The app bundle is opened as one document.
                ProcessStartInfo startInfo = new() { FileName = "/usr/bin/open", UseShellExecute = false };
                // The bundle path goes through ArgumentList, so spaces in the cache path stay
                // inside one argument.
                startInfo.ArgumentList.Add(Path.Combine(contentRoot, "Zenrarex.app"));
                Process.Start(startInfo);
            }
            status = "Spiel wurde gestartet"; detail = "Viel Spaß in der Arena."; error = "";
        } catch (Exception exception) { Debug.LogWarning("Launcher start: " + exception.Message); error = "Das Betriebssystem konnte das Spiel nicht starten. Prüfe gegebenenfalls den Sicherheitshinweis von Windows oder macOS."; }
    }
    /// <summary>
    /// Cancels any running work and releases the lock file, so a new instance can start after this
    /// one ends.
    /// </summary>
    private void OnDestroy() { CancelOperation(); patchNotesRequest?.Abort(); instanceLock?.Dispose(); instanceLock = null; }
    private void EnsureStyles() {
        // Styles are built once inside OnGUI because GUI.skin is only available there.
        if (titleStyle != null) return;
        // Missing resources load as null. A null background falls back to a text title, and a null
        // font leaves the skin's default font.
        background = Resources.Load<Texture2D>("UI/LauncherBackdrop");
        fantasyFont = Resources.Load<Font>("UI/Fantasy/Cinzel");
        titleStyle = Style(30, FontStyle.Bold, new Color(.97f, .82f, .56f));
        titleStyle.font = fantasyFont;
        headingStyle = Style(25, FontStyle.Bold, new Color(.95f, .87f, .72f));
        headingStyle.font = fantasyFont;
        headingStyle.wordWrap = true;
        bodyStyle = Style(19, FontStyle.Normal, new Color(.87f, .86f, .81f)); bodyStyle.wordWrap = true;
        mutedStyle = Style(17, FontStyle.Normal, new Color(.61f, .65f, .67f)); mutedStyle.wordWrap = true;
        smallStyle = Style(14, FontStyle.Normal, new Color(.61f, .63f, .63f)); smallStyle.wordWrap = true;
        versionStyle = Style(20, FontStyle.Bold, new Color(.92f, .69f, .36f));
        buttonStyle = Style(18, FontStyle.Bold, new Color(.97f, .87f, .68f));
        buttonStyle.font = fantasyFont;
        buttonStyle.alignment = TextAnchor.MiddleCenter;
    }
    private static GUIStyle Style(int size, FontStyle weight, Color color) { return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, normal = { textColor = color } }; }
    private void OnGUI() {
        if (LauncherUpdateBootstrap.IsApplyMode) return;
        // The full-screen fill covers the letterbox bars around the scaled canvas.
        EnsureStyles(); Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(.007f, .009f, .014f));
        // Draws on a fixed 1600x900 canvas scaled uniformly and centred. At 1280x1024 the scale is
        // min(0.8, 1.138) = 0.8, so the canvas is 1280x720 with a vertical offset of (1024 - 720)
        // / 2 = 152.
        float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 900f); Matrix4x4 original = GUI.matrix; GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1600f * scale) * .5f, (Screen.height - 900f * scale) * .5f, 0), Quaternion.identity, new Vector3(scale, scale, 1));
        if (background != null) GUI.DrawTexture(new Rect(0, 0, 1600, 900), background, ScaleMode.StretchToFill);
        else GUI.Label(new Rect(70,38, 850,60), "IXDEVIO", titleStyle);
        DrawPatchNotes();
        GUI.Label(new Rect(1052,161, 470,28), "DEINE ARENA WARTET", versionStyle);
        GUI.Label(new Rect(1052,205, 470,78), status, headingStyle);
        VersionRow(new Rect(1052,309, 470,58), "INSTALLIERT", installed != null ? installed.version : "Noch nicht installiert");
        VersionRow(new Rect(1052,389, 470,58), "VERFÜGBAR", release != null ? release.version : busy ? "Wird geprüft …" : "Keine Verbindung");
        // A non-empty error replaces detail and uses a warm-coloured style built on every call.
        Rule(new Rect(1052, 471, 470, 1)); GUI.Label(new Rect(1052,488, 470,66), string.IsNullOrEmpty(error) ? detail : error, !string.IsNullOrEmpty(error) ? new GUIStyle(bodyStyle){fontSize=17,normal={textColor=new Color(1,.64f,.44f)}}:mutedStyle);
        if (busy) {
            // The fill width is 466 * progress, so a progress of 0.5 draws 233 units.
            Fill(new Rect(1052,598, 470,14), new Color(.008f,.017f,.024f)); Fill(new Rect(1054,600, 466*progress,10), new Color(.16f,.66f,.94f));
            Rule(new Rect(1052, 598, 470, 1)); Rule(new Rect(1052, 611, 470, 1));
            long totalBytes = selfUpdating ? launcherArtifact?.bytes ?? 0 : artifact?.bytes ?? 0;
            // Byte counts appear only while a transfer runs and has received data; otherwise the
            // percentage is shown. For example, progress 0.456 displays "46 %".
            string transferText = request != null && totalBytes > 0 && receivedBytes > 0 ? FormatBytes(receivedBytes) + " / " + FormatBytes(totalBytes) : Mathf.RoundToInt(progress*100)+" %";
            GUI.Label(new Rect(1052,620, 470,28), transferText, smallStyle);
            if (!launcherPreparing && !helperHandoff && Button(new Rect(1052,676, 470,54), "ABBRECHEN", false)) CancelOperation();
            if (launcherPreparing || helperHandoff) GUI.Label(new Rect(1052,666, 470,68), helperHandoff ? "Der Launcher wird neu gestartet …" : "Launcher wird sicher vorbereitet …", mutedStyle);
        } else {
            // True only when a validated release exists, the launcher is new enough, the game is
            // not current, and no launcher update is offered.
            bool gameUpdateOnly = release != null && !launcherTooOld && !IsCurrent && !CanUpdateLauncher;
            if (CanUpdateLauncher) {
                // Available game information remains secondary; launcher
                // maintenance and a stable offline entry point are the primary
                // actions whenever both updates are pending.
                GUI.Label(new Rect(1052, 559, 470, 25), launcherUpdateNotice, smallStyle);
                // A pending launcher update takes the primary button. A game update then waits
                // until the launcher has been replaced.
                if (Button(new Rect(1052, 590, 470, 58), "LAUNCHER AKTUALISIEREN", true)) StartCoroutine(UpdateLauncher());
                if (release != null && !IsCurrent) GUI.Label(new Rect(1052, 660, 470, 40), "Spielupdate folgt nach der Launcher-Aktualisierung.", mutedStyle);
                if (installed != null && Button(new Rect(1052, 711, 470, 38), "INSTALLIERTE VERSION STARTEN", false)) LaunchGame();
                if (Button(new Rect(1052, 762, 470, 38), "NACH UPDATES SUCHEN", false)) StartCoroutine(CheckForUpdates());
            } else {
                // A self-update error takes precedence over the launcher availability notice.
                string launcherStatus = !string.IsNullOrEmpty(launcherUpdateError) ? launcherUpdateError : launcherUpdateNotice;
                if (!string.IsNullOrEmpty(launcherStatus)) GUI.Label(new Rect(1052,559, 470,25), launcherStatus, smallStyle);
                if (gameUpdateOnly) {
                    if (Button(new Rect(1052,590, 470,68), installed == null ? "SPIEL INSTALLIEREN" : "UPDATE INSTALLIEREN", true)) StartCoroutine(InstallOrUpdate());
                    if (installed != null && Button(new Rect(1052,676, 470,50), "INSTALLIERTE VERSION STARTEN", false)) LaunchGame();
                } else if (installed != null && Button(new Rect(1052,590, 470,68), "SPIEL STARTEN", true)) LaunchGame();
                if (Button(new Rect(1052,747, 470,42), "NACH UPDATES SUCHEN", false)) StartCoroutine(CheckForUpdates());
            }
        }
        string buildInformation = platform == LauncherRelease.Windows ? "Windows 64-Bit" : platform == LauncherRelease.Mac ? "macOS · Intel & Apple Silicon" : "Nicht unterstützt";
        GUI.Label(new Rect(1052,817, 470,28), buildInformation + "  ·  Launcher " + LauncherRelease.Version, smallStyle);
        // Restores the matrix so other GUI code is not drawn scaled.
        GUI.matrix = original;
    }
    private void VersionRow(Rect rect, string label, string value) { GUI.Label(new Rect(rect.x, rect.y, rect.width, 23), label, smallStyle); GUI.Label(new Rect(rect.x, rect.y + 25, rect.width, 31), value, bodyStyle); }
    private static void Rule(Rect rect) { Fill(rect, new Color(.48f,.32f,.15f,.80f)); }
    /// <summary>
    /// Draws the button by hand from filled rectangles, then places an invisible GUI.Button over
    /// the same area to detect clicks.
    /// </summary>
    private bool Button(Rect rect, string text, bool primary) {
        bool hover = rect.Contains(Event.current.mousePosition);
        Color highlight = primary ? new Color(.72f,.43f,.13f) : new Color(.37f,.29f,.18f);
        Fill(rect, hover ? new Color(.130f,.105f,.071f): new Color(.036f,.036f,.035f));
        Fill(new Rect(rect.x+2,rect.y+2,rect.width-4,rect.height*.45f), primary ? new Color(.23f,.14f,.058f): new Color(.065f,.061f,.051f));
        Fill(new Rect(rect.x,rect.y,rect.width,2), highlight); Fill(new Rect(rect.x,rect.yMax-2,rect.width,2), highlight); Fill(new Rect(rect.x,rect.y,2,rect.height), highlight); Fill(new Rect(rect.xMax-2,rect.y,2,rect.height), highlight);
        Fill(new Rect(rect.x+7,rect.center.y-4,4,8), new Color(.17f,.58f,.90f)); Fill(new Rect(rect.xMax-11,rect.center.y-4,4,8), new Color(.92f,.35f,.09f));
        GUI.Label(new Rect(rect.x+20,rect.y, rect.width-40,rect.height), text, buttonStyle);
        return GUI.Button(rect, GUIContent.none, GUIStyle.none);
    }
    /// <summary>
    /// Plain serializable fields so JsonUtility can fill them from matching JSON keys.
    /// </summary>
    [Serializable] public sealed class PatchNotesDocument { public string version, contentId, title, date; public string[] changes; }
    private const int MaximumPatchNotesBytes = 64 * 1024;
    private PatchNotesDocument patchNotes;
    private Vector2 patchNotesScroll;
    private UnityWebRequest patchNotesRequest;
    private GUIStyle patchTitleStyle, patchBodyStyle, patchMetaStyle;

    /// <summary>
    /// Throws ArgumentException for any rejected input, which both callers catch. expectedVersion,
    /// when given, must equal the document version exactly.
    /// </summary>
    public static PatchNotesDocument ParsePatchNotes(string json, string expectedVersion = null) {
        // The limit counts UTF-8 bytes, not characters, so text with multibyte characters reaches
        // the limit sooner.
        if (string.IsNullOrEmpty(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumPatchNotesBytes) throw new ArgumentException("Patchnotes überschreiten die erlaubte Größe.");
        PatchNotesDocument document = JsonUtility.FromJson<PatchNotesDocument>(json);
        // The version must start with a letter or digit, be at most 64 characters from letters,
        // digits, dot, underscore and hyphen, and contain no "..". "1.4.2" passes, while "1..4"
        // and ".hidden" fail. The title, the date and 1 to 40 change entries are also required.
        if (document == null || string.IsNullOrEmpty(document.version) || !Regex.IsMatch(document.version, "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z") || document.version.Contains("..") || (expectedVersion != null && document.version != expectedVersion) || string.IsNullOrWhiteSpace(document.title) || document.title.Length > 160 || string.IsNullOrWhiteSpace(document.date) || document.date.Length > 40 || document.changes == null || document.changes.Length < 1 || document.changes.Length > 40) throw new ArgumentException("Ungültige Patchnotes.");
        // Each change entry must be non-blank and at most 2000 characters.
        foreach (string change in document.changes) if (string.IsNullOrWhiteSpace(change) || change.Length > 2000) throw new ArgumentException("Ungültiger Patchnotes-Eintrag.");
        return document;
    }
    private void LoadBundledPatchNotes() {
        TextAsset bundled = Resources.Load<TextAsset>("UI/LatestPatchNotes");
        if (bundled == null) return;
        // If the bundled copy is rejected, patchNotes stays null and the panel shows the
        // unavailable text.
        try { patchNotes = ParsePatchNotes(bundled.text); }
        catch (ArgumentException) { Debug.LogWarning("Mitgelieferte Patchnotes konnten nicht gelesen werden."); }
    }
    private void RefreshPatchNotes(string version) {
        // Uses the same version rule as ParsePatchNotes, because the version becomes part of the
        // request URL. Only one patch notes request runs at a time.
        if (patchNotesRequest != null || string.IsNullOrEmpty(version) || version.Contains("..") || !Regex.IsMatch(version, "\\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\\z")) return;
        StartCoroutine(FetchPatchNotes(version));
    }
    private IEnumerator FetchPatchNotes(string version) {
        using UnityWebRequest download = UnityWebRequest.Get("https://updates.example/downloads/releases/" + version + "/patchnotes.json"); patchNotesRequest = download;
        try {
            // Eight second timeout, no redirects, and the same abort on oversize as the manifests.
            download.timeout = 8; download.redirectLimit = 0; UnityWebRequestAsyncOperation operation = download.SendWebRequest();
            while (!operation.isDone) { if (download.downloadedBytes > MaximumPatchNotesBytes) download.Abort(); yield return null; }
            // The result is dropped if the release changed while the request ran, so notes never
            // belong to a different version than the one shown.
            if (download.result != UnityWebRequest.Result.Success || download.downloadedBytes > MaximumPatchNotesBytes || release == null || release.version != version) yield break;
            PatchNotesDocument latest = null;
            // An invalid online document leaves the current notes, bundled or earlier, in place.
            try { latest = ParsePatchNotes(download.downloadHandler.text, version); }
            catch (ArgumentException) { Debug.LogWarning("Online-Patchnotes ungültig; behalte bisherigen Stand."); }
            if (latest != null) {
                // Scrolling resets only when the content actually changes, so a refresh with the
                // same document keeps the reader's position.
                if (patchNotes == null || patchNotes.contentId != latest.contentId || patchNotes.version != latest.version) patchNotesScroll = Vector2.zero;
                patchNotes = latest;
            }
        } finally { patchNotesRequest = null; }
    }
    private void DrawPatchNotes() {
        // Rich text is off, so markup in downloaded notes is shown as plain text.
        if (patchTitleStyle == null) { patchTitleStyle = new GUIStyle(headingStyle) { fontSize = 25, richText = false }; patchBodyStyle = new GUIStyle(bodyStyle) { fontSize = 21, richText = false, wordWrap = true }; patchBodyStyle.normal.textColor = new Color(.92f, .90f, .85f); patchMetaStyle = new GUIStyle(smallStyle) { fontSize = 17, richText = false }; patchMetaStyle.normal.textColor = new Color(.76f, .73f, .65f); }
        Rect panel = new(70, 174, 870, 580);
        Fill(panel, new Color(.018f, .023f, .027f, .83f)); Rule(new Rect(panel.x, panel.y, panel.width, 1)); Rule(new Rect(panel.x, panel.yMax - 1, panel.width, 1)); Fill(new Rect(panel.x, panel.y, 3, panel.height), new Color(.71f, .48f, .21f, .8f));
        float left = panel.x + 30, width = panel.width - 60;
        GUI.Label(new Rect(left, panel.y + 21, width, 30), "AKTUELLE PATCHNOTES", versionStyle);
        if (patchNotes == null) { GUI.Label(new Rect(left, panel.y + 70, width, 80), "Patchnotes sind momentan nicht verfügbar.", patchBodyStyle); return; }
        GUI.Label(new Rect(left, panel.y + 58, width, 25), patchNotes.version + "   ·   " + patchNotes.date, patchMetaStyle);
        // The title's wrapped height is measured, so the divider and the list move down when the
        // title takes two lines.
        float titleHeight = patchTitleStyle.CalcHeight(new GUIContent(patchNotes.title), width);
        GUI.Label(new Rect(left, panel.y + 99, width, titleHeight), patchNotes.title, patchTitleStyle);
        float dividerY = panel.y + 117 + titleHeight;
        Rule(new Rect(left, dividerY, width, 1));
        Rect viewportRect = new(left, dividerY + 18, width, panel.yMax - dividerY - 60);
        float contentWidth = width - 42, contentHeight = 0;
        // Must use the same width and 19-unit gap as the drawing loop below, or the scroll area
        // will not match what is drawn.
        foreach (string change in patchNotes.changes) contentHeight += patchBodyStyle.CalcHeight(new GUIContent(change), contentWidth) + 19;
        // The vertical scrollbar appears only when the list is taller than the viewport.
        patchNotesScroll = GUI.BeginScrollView(viewportRect, patchNotesScroll, new Rect(0, 0, width - 22, contentHeight), false, contentHeight > viewportRect.height);
        float yPosition = 0;
        foreach (string change in patchNotes.changes) {
            float height = patchBodyStyle.CalcHeight(new GUIContent(change), contentWidth);
            Fill(new Rect(1, yPosition + 10, 5, 5), new Color(.88f, .63f, .30f));
            GUI.Label(new Rect(20, yPosition, contentWidth, height), change, patchBodyStyle);
            yPosition += height + 19;
        }
        GUI.EndScrollView();
        // The scroll hint appears under the same condition as the scrollbar.
        if (contentHeight > viewportRect.height) GUI.Label(new Rect(left, panel.yMax - 31, width, 23), "Weitere Änderungen · mit dem Mausrad scrollen", patchMetaStyle);
    }
    /// <summary>
    /// Tints the white texture with the colour and restores GUI.color afterwards, so later drawing
    /// is not tinted.
    /// </summary>
    private static void Fill(Rect rect, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
    /// <summary>
    /// Uses MB with one decimal below 1 GiB and GB with two decimals otherwise. For example,
    /// 1,572,864 bytes gives 1.5 MB, and 3,221,225,472 gives 3.00 GB. The decimal separator follows
    /// the current culture.
    /// </summary>
    private static string FormatBytes(long bytes) { return bytes < 1024L * 1024L * 1024L ? (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB" : (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB"; }
}
}
