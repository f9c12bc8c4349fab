/*
 * Runs the add-in's update cycle as one shared instance. A background loop polls the update
 * server, and a manifest is accepted only when its RSA signature verifies against a short list of
 * public keys. A newer build is then staged in a per-user folder, either as changed component ZIPs
 * plus a JSON handoff plan or as a full setup executable checked by size, header and SHA-256.
 * Every state change goes through SetState, and a finished download raises UpdateReadyForPrompt.
 * PromptAndApplyUpdate later re-checks the staged files, saves modified plans, launches the setup
 * and quits Project.
 */
using A;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using EVTAREL.Scheduler.UI;
using EVTAREL.Scheduler.Utilities;

namespace EVTAREL.Scheduler.Services
{
    /// <summary>
    /// Auto-update service for EVTAREL Scheduler.
    /// 
    /// Checks for updates in the background on a loop. When a new version is found,
    /// downloads it in the background and raises a prompt event.
    /// </summary>
    public sealed class DesktopAutoUpdateService
    {
        /// <summary>
        /// Component names that a delta update may carry, compared ignoring case. ParseManifestJson
        /// keeps components with other names, because the V3 signature covers them, PlanDeltaUpdate
        /// rejects the whole plan if one appears, and the download and pre-launch checks test each
        /// name again. A component missing from this set can therefore only reach users through the
        /// full setup.
        /// </summary>
        private static readonly HashSet<string> AllowedComponentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            zl.aox.lQ(),
            zl.aox.lq(),
            zl.aox.lR(),
            zl.aox.lr()
        };

        // ========== SINGLETON ==========

        private static readonly Lazy<DesktopAutoUpdateService> _lazyInstance =
            new Lazy<DesktopAutoUpdateService>(() => new DesktopAutoUpdateService());

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory at most once, even when several
        /// threads ask first at the same time, so every caller shares one loop, one gate and one
        /// set of staged paths.
        /// </summary>
        public static DesktopAutoUpdateService Instance => _lazyInstance.Value;

        // ========== TIMING ==========

        /// <summary>
        /// How often to check the server for a new release.
        /// </summary>
        private static readonly TimeSpan RemoteCheckInterval = TimeSpan.FromMinutes(3);

        /// <summary>
        /// 150 MiB, which is 157,286,400 bytes. It caps the setup file, each component ZIP and
        /// every stream copy, because CopyStreamWithLimitAsync lowers any larger limit to this
        /// value.
        /// </summary>
        public const long MaxValidInstallerBytes = 150L * 1024 * 1024;

        /// <summary>Hard cap on the manifest HTTP response body read into memory</summary>
        internal const int MaxManifestResponseBytes = 262144;

        /// <summary>Max ZIP entries per delta component download</summary>
        private const int MaxDeltaZipEntries = 500;

        /// <summary>Max total uncompressed size across all ZIP entries (200 MB)</summary>
        private const long MaxDeltaUncompressedBytes = 200L * 1024 * 1024;

        /// <summary>Minimum plausible installer size in bytes.</summary>
        private const long MinValidInstallerBytes = 1000000;

        /// <summary>
        /// Loop sleep used when the license service reports a developer machine. Remote fetches are
        /// still limited by RemoteCheckInterval through _lastRemoteCheckUtc, so most of these
        /// 15-second ticks run local-only checks.
        /// </summary>
        private static readonly TimeSpan LocalCheckInterval = TimeSpan.FromSeconds(15);

        // ========== STATE ==========

        private CancellationTokenSource _loopCts;
        /// <summary>
        /// Starts at MinValue so the first elapsed-time test passes. It is stamped before the
        /// request is sent, so a failed fetch also postpones the next one by a full interval.
        /// </summary>
        private DateTime _lastRemoteCheckUtc = DateTime.MinValue;
        /// <summary>
        /// One-slot semaphore that lets only one CheckForUpdatesAsync run at a time. Background
        /// checks try it with a zero timeout and give up if it is busy. User checks wait for it.
        /// Each acquisition is released exactly once, in the check's finally block.
        /// </summary>
        private readonly SemaphoreSlim _checkGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Held in Start and Stop around the loop token source, and wherever AvailableManifest,
        /// ReadyInstallerPath and ReadyDeltaPlanPath are published or read as a set. It also covers
        /// the test-and-set of _promptedBuildKey.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>True while the update prompt MessageBox is being shown. Prevents
        /// prompt spam during the inter-check interval.</summary>
        private bool _isPromptOpen = false;
        /// <summary>
        /// Covers only _isPromptOpen, so a second PromptAndApplyUpdate call returns false at once
        /// instead of opening a second set of dialogs.
        /// </summary>
        private readonly object _promptLock = new object();

        // Track which build we last prompted for, so we don't spam the same prompt
        private string _promptedBuildKey = string.Empty;

        /// <summary>
        /// Sent to the server as query parameters and compared with each manifest in
        /// ShouldOfferUpdate and IsUpdateNewer. Version strings are read by ParseSemverCore, so
        /// only the leading major.minor.patch numbers count.
        /// </summary>
        public string CurrentVersion => zl.aox.CC();
        public string CurrentBuildId => zl.aox.It();

        /// <summary>
        /// Written only by SetState, so each change also raises StateChanged. The values used are
        /// UpToDate, Checking, Downloading, ReadyToInstall and Error. Only ReadyToInstall lets
        /// PromptAndApplyUpdate go ahead and lets the fast path skip a check.
        /// </summary>
        public DesktopUpdateState State { get; private set; }
        /// <summary>
        /// The executable PromptAndApplyUpdate launches. It is a downloaded full setup in
        /// UpdatesDir, or on the delta path the setup applier that is already installed. It is
        /// empty when nothing is staged.
        /// </summary>
        public string ReadyInstallerPath { get; private set; } = string.Empty;
        /// <summary>
        /// A non-empty value means a delta update. PromptAndApplyUpdate then checks the applier and
        /// the plan instead of a setup hash, and passes the plan path to the executable.
        /// </summary>
        public string ReadyDeltaPlanPath { get; private set; } = string.Empty;
        /// <summary>
        /// Manifest of the staged build. Staged files are checked against its hash, size and
        /// component list again right before launch.
        /// </summary>
        public DesktopUpdateManifest AvailableManifest { get; private set; }
        public string StatusMessage { get; private set; } = string.Empty;
        /// <summary>
        /// Set by the download helpers just before they return null, so the check can report the
        /// real cause. The check uses its generic failure text only when this is empty.
        /// </summary>
        public string LastErrorMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Raised synchronously on the thread that called SetState. After the awaits that is
        /// usually a thread-pool thread, so Windows Forms subscribers have to marshal to the UI
        /// thread before touching controls.
        /// </summary>
        public event EventHandler<DesktopUpdateStatusEventArgs> StateChanged;
        /// <summary>
        /// Carries the manifest of the staged build. It fires on the checking thread: once per
        /// build for background checks, every time for user checks, and again when a user check
        /// finds the staged build still current.
        /// </summary>
        public event EventHandler<DesktopUpdateManifest> UpdateReadyForPrompt;

        /// <summary>
        /// The private constructor keeps the lazy singleton the only instance.
        /// </summary>
        private DesktopAutoUpdateService() { }

        // ========== UPDATES DIRECTORY ==========

        public static string UpdatesDir
        {
            // Recomputed on every access, and it creates the folder when it is missing. Reading
            // the property therefore touches the file system and can throw if the folder cannot be
            // created. Setups, component ZIPs, temp files and delta plans all live here.
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    zl.aox.iK(),
                    zl.aox.lA());
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // ========== BACKGROUND LOOP ==========

        public void Start()
        {
            // The lock makes Start idempotent: while a token source exists, further calls return
            // without starting a second loop. Stop sets the field back to null, so Start after
            // Stop begins a fresh loop.
            lock (_stateLock)
            {
                if (_loopCts != null) return; // Already running
                _loopCts = new CancellationTokenSource();
            }

            // The loop captures this token once. Cancelling it through Stop ends the current delay
            // and makes the while condition false.
            var ct = _loopCts.Token;
            // The task is neither stored nor awaited, so every await inside is wrapped in a catch.
            // If the token is cancelled during the 8-second startup delay, the task returns before
            // any check. The first cleanup runs with both staged paths still empty, so it keeps
            // only the newest setup files and clears leftover staging files.
            Task.Run(async () =>
            {
                // Initial grace period: let startup settle
                try { await Task.Delay(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false); } catch { return; }

                // Clean up old files on first start
                CleanupOldUpdateFiles(ReadyInstallerPath, ReadyDeltaPlanPath);

                // Initial immediate check
                try { await CheckForUpdatesAsync(false, true, ct).ConfigureAwait(false); } catch { }

                // Background loop
                while (!ct.IsCancellationRequested)
                {
                    // The outer try keeps the loop running after any unexpected exception,
                    // including one from the license service. The next iteration simply sleeps
                    // again.
                    try
                    {
                        // Re-evaluated every iteration, so a change in developer-machine status
                        // affects the next sleep.
                        var checkDelay = LicenseService.Instance.IsDeveloperMachine()
                            ? LocalCheckInterval
                            : RemoteCheckInterval;
                        // A cancelled delay throws TaskCanceledException, and break turns it into
                        // a normal loop exit.
                        try { await Task.Delay(checkDelay, ct).ConfigureAwait(false); } catch { break; }
                        if (ct.IsCancellationRequested) break;

                        // With 3-minute sleeps, a tick arriving 3 min 0.2 s after the last fetch
                        // gives true. On a developer machine with 15-second sleeps, ticks 1 to 11
                        // after a fetch give false, and tick 12 gives true once 180 seconds have
                        // passed.
                        bool doRemote = (DateTime.UtcNow - _lastRemoteCheckUtc) >= RemoteCheckInterval;
                        // Failures are swallowed here because the check already reports them
                        // through SetState. Only keeping the loop alive matters at this point.
                        try { await CheckForUpdatesAsync(false, doRemote, ct).ConfigureAwait(false); } catch { }
                    }
                    catch (OperationCanceledException) { }
                    catch { }
                }
            }, ct);
        }

        /// <summary>
        /// Cancel comes first, so the sleeping loop and any check using the token stop. Dispose and
        /// null follow, so a later Start can create a new source. The try blocks absorb exceptions
        /// from either call.
        /// </summary>
        public void Stop()
        {
            lock (_stateLock)
            {
                if (_loopCts == null) return;
                try { _loopCts.Cancel(); } catch { }
                try { _loopCts.Dispose(); } catch { }
                _loopCts = null;
            }
        }

        /// <summary>
        /// Entry point for on-demand checks; it always includes the remote fetch. While the loop
        /// runs, its token is used, so Stop also cancels a manual check. Without a loop, the check
        /// cannot be cancelled.
        /// </summary>
        public Task CheckForUpdatesAsync(bool userInitiated = false)
        {
            var ct = _loopCts != null ? _loopCts.Token : CancellationToken.None;
            return CheckForUpdatesAsync(userInitiated, true, ct);
        }

        /// <summary>
        /// Order of steps: the build-output short cut, the fast path, the gate, the remote fetch
        /// and local candidate, reuse of an identical staged build, the delta or full download,
        /// publishing the paths under _stateLock, then ReadyToInstall and the prompt event.
        /// Background callers return quietly when the gate is busy.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool userInitiated, bool includeRemoteCheck, CancellationToken ct)
        {
            // Running from a developer build-output tree: never offer updates.
            if (IsRunningFromDevBuildOutput())
            {
                // Drops any staged build so PromptAndApplyUpdate finds nothing to launch, then
                // reports UpToDate with the running version and build id in the message. This runs
                // before the gate, so it never waits on another check.
                AvailableManifest = null;
                ReadyInstallerPath = string.Empty;
                ReadyDeltaPlanPath = string.Empty;
                SetState(
                    DesktopUpdateState.UpToDate,
                    null,
                    zl.aox.Xu() + CurrentVersion + zl.aox.XV() + CurrentBuildId + zl.aox.Xv(),
                    userInitiated);
                return;
            }

            // Read once and reused for the fast path, for the local candidate and for the
            // fallback-key decision, so one check sees a single value.
            var isDevMachine = LicenseService.Instance.IsDeveloperMachine();

            // Fast path: already have a verified update on disk
            bool hasReadyInstaller = State == DesktopUpdateState.ReadyToInstall
                                     && !string.IsNullOrEmpty(ReadyInstallerPath)
                                     && File.Exists(ReadyInstallerPath)
                                     && (string.IsNullOrEmpty(ReadyDeltaPlanPath) || File.Exists(ReadyDeltaPlanPath));
            // Background ticks without a remote fetch return here while a staged build is still on
            // disk, without taking the gate or hashing files. User checks, remote ticks and
            // developer machines continue.
            if (hasReadyInstaller && !includeRemoteCheck && !userInitiated && !isDevMachine)
                return;

            // Acquire gate: background checks skip when another check is running, user-initiated checks wait
            var gateTimeout = userInitiated ? Timeout.Infinite : 0;
            // With timeout 0, the call returns false at once if another check holds the slot, and
            // a background caller then returns without changing any state. With Timeout.Infinite,
            // a user check waits for the slot, or throws if ct is cancelled.
            if (!await _checkGate.WaitAsync(gateTimeout, ct).ConfigureAwait(false))
            {
                if (!userInitiated) return;
                // For user-initiated, wait properly
                await _checkGate.WaitAsync(ct).ConfigureAwait(false);
            }

            try
            {
                // Only user checks publish Checking. A background check publishes nothing until it
                // reaches a result.
                if (userInitiated)
                    SetState(DesktopUpdateState.Checking, AvailableManifest, zl.aox.XW(), true);

                // candidate stays null unless a manifest passes ShouldOfferUpdate. fetchError
                // keeps the text of the last failed server attempt and is shown only to user
                // checks.
                DesktopUpdateManifest candidate = null;
                string fetchError = string.Empty;

                // Computed before the remote check so the installed setup hash can be sent with it.
                var activeInstalledSetupSha = GetActiveInstalledSetupSha256();

                // A user check forces the fetch even when the caller passed includeRemoteCheck
                // false.
                if (includeRemoteCheck || userInitiated)
                {
                    _lastRemoteCheckUtc = DateTime.UtcNow;
                    // Returns the first manifest that parses, passes the signature check and has
                    // an allowed download URL, or else null with the last error text. The
                    // installed setup hash is sent in the query and is also used below to avoid
                    // offering the build already installed.
                    var result = await FetchRemoteManifestAsync(isDevMachine, activeInstalledSetupSha, ct).ConfigureAwait(false);
                    fetchError = result.Item2;
                    // A signed manifest that is not newer, or whose setup hash equals the
                    // installed one, leaves candidate null. That is the normal up-to-date result,
                    // not an error.
                    if (result.Item1 != null
                        && ShouldOfferUpdate(result.Item1, CurrentVersion, CurrentBuildId, activeInstalledSetupSha))
                    {
                        candidate = result.Item1;
                    }
                }

                // A local candidate replaces the server one only if it is offerable itself and
                // IsUpdateNewer ranks it above the server candidate. With equal versions, the
                // server manifest is kept unless the local build id sorts higher by ordinal order.
                if (isDevMachine)
                {
                    var localDevManifest = BuildLocalDevManifest();
                    if (localDevManifest != null && ShouldOfferUpdate(localDevManifest, CurrentVersion, CurrentBuildId, activeInstalledSetupSha))
                    {
                        if (candidate == null
                            || IsUpdateNewer(candidate.Version, candidate.BuildId, localDevManifest.Version, localDevManifest.BuildId))
                        {
                            candidate = localDevManifest;
                        }
                    }
                }

                // No new build to stage. A build already in ReadyToInstall is left as it is, even
                // when this fetch failed. Otherwise a user check with a fetch error becomes Error,
                // and anything else becomes UpToDate.
                if (candidate == null)
                {
                    if (State != DesktopUpdateState.ReadyToInstall)
                    {
                        if (!string.IsNullOrEmpty(fetchError) && userInitiated)
                        {
                            LastErrorMessage = fetchError;
                            SetState(DesktopUpdateState.Error, null, fetchError, userInitiated);
                        }
                        else if (userInitiated || State != DesktopUpdateState.UpToDate || AvailableManifest != null)
                        {
                            // Background checks republish UpToDate only when the state or the
                            // manifest would change. Quiet ticks that find nothing therefore raise
                            // no StateChanged events.
                            SetState(DesktopUpdateState.UpToDate, null,
                                zl.aox.Xw() + CurrentVersion + zl.aox.XV() + CurrentBuildId + zl.aox.aB(), userInitiated);
                        }
                    }
                    else if (userInitiated && AvailableManifest != null)
                    {
                        // A user who checks again while a build is staged gets the prompt event
                        // for that build, even though nothing new was found.
                        UpdateReadyForPrompt?.Invoke(this, AvailableManifest);
                    }
                    return;
                }

                // Check if we already have this build downloded
                var candidateBuildKey = candidate.Version + zl.aox.n() + candidate.BuildId + zl.aox.n() + candidate.Sha256;
                // The build key joins version, build id and setup SHA-256, compared ignoring case.
                // A republished build with the same version and id but a different setup hash
                // counts as new and is downloaded again. If the same build is staged and its files
                // still exist, nothing is downloaded, and only a user check raises the prompt
                // again.
                if (State == DesktopUpdateState.ReadyToInstall
                    && AvailableManifest != null
                    && string.Equals(AvailableManifest.Version + zl.aox.n() + AvailableManifest.BuildId + zl.aox.n() + AvailableManifest.Sha256, candidateBuildKey, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(ReadyInstallerPath)
                    && File.Exists(ReadyInstallerPath)
                    && (string.IsNullOrEmpty(ReadyDeltaPlanPath) || File.Exists(ReadyDeltaPlanPath)))
                {
                    if (userInitiated)
                        UpdateReadyForPrompt?.Invoke(this, AvailableManifest);
                    return;
                }

                // Downloading starts at 0 percent. The delta route raises rising percentages with
                // the same message, while the full-setup route reports no progress.
                SetState(DesktopUpdateState.Downloading, candidate, zl.aox.XX() + candidate.Version + zl.aox.lB() + candidate.BuildId + zl.aox.Xx(), userInitiated, 0);

                // Both paths stay empty until a download has verified. An empty readyPath after
                // both routes means the check failed.
                string readyPath = string.Empty;
                string readyDeltaPlanPath = string.Empty;
                // Default message for a full-setup result. A successful delta replaces it with one
                // that includes the download size and the component count.
                string settledProgressMessage = zl.aox.XY() + candidate.Version + zl.aox.lB() + candidate.BuildId + zl.aox.Xy();

                // Delta-aware path: compare against installed versions and only fetch changed components.
                if (string.IsNullOrWhiteSpace(candidate.LocalSourceExePath) && !string.IsNullOrWhiteSpace(candidate.SourceBaseUrl))
                {
                    // The delta route is tried only for server manifests that have a base URL,
                    // because component URLs are resolved against it. The flag is passed on to the
                    // signature check that PlanDeltaUpdate repeats.
                    var allowFallbackDevKey = IsTrustedDevBuildOutputPath(isDevMachine, candidate.SourceBaseUrl);
                    // Null when the installed manifest is missing or unreadable, or lists no
                    // usable components. PlanDeltaUpdate then returns null, and the full setup is
                    // downloaded.
                    var installedHashes = ReadInstalledComponentHashes();
                    // For a delta update, the installed setup applier is the executable that gets
                    // launched. If it is missing or fails its hash check, no delta plan is made.
                    var localInstallerForScan = FindLocalSetupApplierPath();
                    // CurrentVersion turns on the major-version guard. The null key list makes
                    // PlanDeltaUpdate verify the V3 signature with the built-in and cached keys.
                    DeltaUpdatePlan deltaPlan = PlanDeltaUpdate(
                        candidate,
                        installedHashes,
                        !string.IsNullOrWhiteSpace(localInstallerForScan),
                        allowFallbackDevKey,
                        null,
                        CurrentVersion);

                    // A null plan means the full setup is used. The causes are a major version
                    // jump, a bad V3 signature, an unknown or incomplete component, no changed
                    // component, or a delta that is not below 75 percent of the setup size.
                    if (deltaPlan != null)
                    {
                        // Each progress callback republishes Downloading with the same message and
                        // a higher percentage. Cancellation of ct propagates as
                        // OperationCanceledException and ends the check without an error state.
                        var deltaDownload = await DownloadAndVerifyDeltaUpdateWithClientAsync(
                            HttpClientFactory.Get(TimeSpan.FromMinutes(5)),
                            UpdatesDir,
                            candidate,
                            deltaPlan,
                            onProgressPercent: pct =>
                            {
                                SetState(DesktopUpdateState.Downloading, candidate, zl.aox.XX() + candidate.Version + zl.aox.lB() + candidate.BuildId + zl.aox.Xx(), userInitiated, pct);
                            },
                            ct: ct).ConfigureAwait(false);

                        // The plan file is read back straight after it is written, and every
                        // listed ZIP is hashed again. A delta is accepted only when the plan on
                        // disk matches the manifest.
                        if (deltaDownload != null
                            && VerifyDeltaPlanBeforeLaunch(deltaDownload.DeltaPlanPath, UpdatesDir, candidate))
                        {
                            // On the delta route the launched file is the installed applier, not a
                            // download. The non-empty plan path is what makes PromptAndApplyUpdate
                            // take the delta branch.
                            readyPath = localInstallerForScan;
                            readyDeltaPlanPath = deltaDownload.DeltaPlanPath;
                            // Sizes of at least 1 MiB go to the first format as fractional
                            // megabytes. Smaller sizes go to the second as whole kilobytes, never
                            // below 1. For example, 3,670,016 bytes passes 3.5, and 700 bytes
                            // passes 1 because 700 / 1024 is 0.
                            var settledMb = deltaDownload.TotalBytes >= 1024L * 1024L
                                ? string.Format(zl.aox.Xz(), deltaDownload.TotalBytes / (1024.0 * 1024.0))
                                : string.Format(zl.aox.XZ(), Math.Max(1L, deltaDownload.TotalBytes / 1024L));
                            settledProgressMessage = string.Format(
                                zl.aox.xA(),
                                candidate.Version,
                                settledMb,
                                deltaPlan.ChangedComponents.Count);
                        }
                    }

                    // Any failure on the delta route falls back to the full setup: no plan, a
                    // failed download or a failed re-check. The plan path is cleared so the launch
                    // is treated as a full install.
                    if (string.IsNullOrEmpty(readyPath))
                    {
                        // Delta path failed or not applicable: fall back to full setup download.
                        readyDeltaPlanPath = string.Empty;
                        // DownloadNewInstallerAsync sets LastErrorMessage before returning null.
                        // Null is turned into an empty string so a single test below covers both
                        // routes.
                        var downloadedPath = await DownloadNewInstallerAsync(candidate, ct).ConfigureAwait(false);
                        readyPath = string.IsNullOrWhiteSpace(downloadedPath) ? string.Empty : downloadedPath;
                    }
                }
                else
                {
                    // Local source or no server base URL: download the full setup.
                    readyDeltaPlanPath = string.Empty;
                    // A manifest with LocalSourceExePath copies that file. One with neither a
                    // local file nor a base URL ends in the error branch inside
                    // DownloadNewInstallerAsync.
                    var downloadedPath = await DownloadNewInstallerAsync(candidate, ct).ConfigureAwait(false);
                    readyPath = string.IsNullOrWhiteSpace(downloadedPath) ? string.Empty : downloadedPath;
                }

                if (string.IsNullOrEmpty(readyPath))
                {
                    // Prefers the reason recorded by the download helpers. The Error state carries
                    // the candidate so listeners can name the version that failed.
                    var errMsg = string.IsNullOrEmpty(LastErrorMessage) ? zl.aox.xa() : LastErrorMessage;
                    SetState(DesktopUpdateState.Error, candidate, errMsg, userInitiated);
                    return;
                }

                // The three values are published together under the lock, and PromptAndApplyUpdate
                // reads them under the same lock. A reader therefore never pairs a new installer
                // with an old plan path.
                lock (_stateLock)
                {
                    AvailableManifest = candidate;
                    ReadyInstallerPath = readyPath;
                    ReadyDeltaPlanPath = readyDeltaPlanPath;
                }

                // ReadyToInstall is raised only after the paths are published, so a handler
                // reacting to it already sees them.
                SetState(DesktopUpdateState.ReadyToInstall, candidate, settledProgressMessage, userInitiated);

                // Decide whether to show the prompt: always for user-initiated,
                // but only once per build for background checks
                bool shouldPrompt;
                // Test and set happen under one lock, so a background prompt is raised at most
                // once per build key. A user check always prompts and also records the key, which
                // stops a later background prompt for the same build.
                lock (_stateLock)
                {
                    shouldPrompt = userInitiated
                        || !string.Equals(_promptedBuildKey, candidateBuildKey, StringComparison.OrdinalIgnoreCase);
                    if (shouldPrompt)
                        _promptedBuildKey = candidateBuildKey;
                }

                // Raised outside the lock, so a handler may call back into the service without
                // blocking on _stateLock.
                if (shouldPrompt)
                    UpdateReadyForPrompt?.Invoke(this, candidate);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure ends in Error with the exception text. The staged paths are
                // left in place, but State is no longer ReadyToInstall, so neither the fast path
                // nor the prompt will use them until a later check restores that state.
                LastErrorMessage = ex.Message;
                SetState(DesktopUpdateState.Error, AvailableManifest,
                    zl.aox.xB() + ex.Message, userInitiated);
            }
            finally
            {
                // The release sits in finally so the gate reopens after cancellation and errors
                // too. Any exception from Release itself is ignored.
                try { _checkGate.Release(); } catch { }
            }
        }

        // ========== PROMPT & APPLY ==========

        /// <summary>
        /// Shows the update prompt and starts the setup exe as a detached process.
        /// Safe to call from the UI thread. Returns false if no update is ready.
        /// </summary>
        public bool PromptAndApplyUpdate(IWin32Window owner = null)
        {
            string installerPath;
            string deltaPlanPath;
            DesktopUpdateManifest manifest;
            // Takes a snapshot under _stateLock so a check finishing during the dialogs cannot
            // swap the installer, plan or manifest. Everything below uses these local copies.
            lock (_stateLock)
            {
                installerPath = ReadyInstallerPath;
                deltaPlanPath = ReadyDeltaPlanPath;
                manifest = AvailableManifest;
            }

            // The existence test catches a staged file that was deleted after staging. In that
            // case the method returns false without showing anything.
            if (State != DesktopUpdateState.ReadyToInstall
                || string.IsNullOrEmpty(installerPath)
                || !File.Exists(installerPath))
                return false;

            // Only one prompt at a time. The outer finally resets the flag on every exit,
            // including declined dialogs and early returns.
            lock (_promptLock)
            {
                if (_isPromptOpen) return false;
                _isPromptOpen = true;
            }

            try
            {
                // Without an explicit owner, the dialogs are parented to the window returned by
                // WindowWrapper.GetProjectWindow.
                var win = owner ?? WindowWrapper.GetProjectWindow();
                // Fallback text stands in when the manifest has no version. The build id part is
                // left out entirely when the manifest has none.
                var targetVersion = manifest != null && !string.IsNullOrWhiteSpace(manifest.Version)
                    ? manifest.Version
                    : zl.aox.la();
                var targetBuildId = manifest != null && !string.IsNullOrWhiteSpace(manifest.BuildId)
                    ? zl.aox.lB() + manifest.BuildId + zl.aox.Db()
                    : string.Empty;

                // When IsMsProjectRunning reports true, the user must first accept a warning. Any
                // answer other than Yes returns false with no change of state.
                if (IsMsProjectRunning())
                {
                    var runningResult = EvtarelLuxuryDialog.Show(
                        win,
                        zl.aox.lb(),
                        zl.aox.lC(),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    if (runningResult != DialogResult.Yes)
                        return false;
                }

                var promptMessage = zl.aox.lc()
                                    + targetVersion
                                    + targetBuildId
                                    + zl.aox.lD();

                // The main confirmation. Declining leaves the staged update in place, so it can be
                // offered again later.
                var result = EvtarelLuxuryDialog.Show(win, promptMessage, zl.aox.ld(), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (result != DialogResult.Yes)
                    return false;

                // Remember the active plan's path so the installer can reopen it after the update
                string activePlanPath = string.Empty;
                Microsoft.Office.Interop.MSProject.Application savedArgApp = null;
                bool hasUnsavedNewProject = false;
                Microsoft.Office.Interop.MSProject.Projects projects = null;
                try
                {
                    savedArgApp = Globals.ThisAddIn != null ? Globals.ThisAddIn.Application : null;
                    // Only a rooted path to an existing file is kept as the plan to pass on. A new
                    // project that was never saved is never passed to the installer.
                    if (savedArgApp != null && savedArgApp.ActiveProject != null)
                    {
                        var fp = savedArgApp.ActiveProject.FullName;
                        if (!string.IsNullOrWhiteSpace(fp) && Path.IsPathRooted(fp) && File.Exists(fp))
                            activePlanPath = fp;
                    }

                    // Save every open, modified project that already has a file path before launching the installer.
                    if (savedArgApp != null)
                    {
                        projects = savedArgApp.Projects;
                        var projectCount = projects != null ? projects.Count : 0;
                        // The Projects collection of the Project object model is indexed from 1,
                        // so the loop runs from 1 to Count inclusive.
                        for (var i = 1; i <= projectCount; i++)
                        {
                            Microsoft.Office.Interop.MSProject.Project project = null;
                            try
                            {
                                project = projects[i];
                                if (project == null)
                                    continue;

                                // Defaults to true, so a project whose Saved property cannot be
                                // read is treated as saved and is neither saved nor flagged.
                                var isSaved = true;
                                var projectPath = string.Empty;
                                try { isSaved = project.Saved; } catch { }
                                try { projectPath = project.FullName; } catch { }
                                // An empty or non-rooted FullName means the project has no file on
                                // disk, so there is nothing to save it to.
                                var isNewUnsavedProject = string.IsNullOrWhiteSpace(projectPath)
                                                          || !Path.IsPathRooted(projectPath);

                                // A modified project with no file blocks the update further down.
                                // A modified project with a file is saved in place.
                                if (!isSaved && isNewUnsavedProject)
                                {
                                    hasUnsavedNewProject = true;
                                }
                                else if (!isSaved && !isNewUnsavedProject)
                                {
                                    try
                                    {
                                        // FileSave acts on the active project, so each one is
                                        // activated first. A failed save is ignored here, and the
                                        // later Quit with pjSave makes another save attempt.
                                        project.Activate();
                                        savedArgApp.FileSave();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            finally
                            {
                                // Each project reference is released in its own finally, and the
                                // collection once after the loop, so the COM references are not
                                // kept after this method.
                                if (project != null)
                                    ComReleaseHelper.ReleaseComObject(project);
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    if (projects != null)
                        ComReleaseHelper.ReleaseComObject(projects);
                }

                // A modified project with no file stops the update with a warning. This happens
                // before the installer starts, so Quit is never called while such a project is
                // open.
                if (hasUnsavedNewProject)
                {
                    EvtarelLuxuryDialog.Show(
                        win,
                        zl.aox.lE(),
                        zl.aox.le(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                // Appended to the installer arguments only when it could be read. A value of 0
                // leaves the process-id argument out.
                int callerPid = 0;
                try { callerPid = Process.GetCurrentProcess().Id; } catch { }

                bool hasDeltaPlanForApply = !string.IsNullOrWhiteSpace(deltaPlanPath);
                if (hasDeltaPlanForApply)
                {
                    // Everything is checked again right before launch. The applier is checked by
                    // size, MZ header and installed setup hash, and the plan and each component
                    // ZIP against the manifest's hashes and sizes. A true result from A.E.dsb for
                    // either path also rejects the launch.
                    if (manifest == null
                        || global::A.E.dsb(installerPath)
                        || global::A.E.dsb(deltaPlanPath)
                        || !VerifyLocalSetupApplierFile(installerPath)
                        || !VerifyDeltaPlanBeforeLaunch(deltaPlanPath, UpdatesDir, manifest))
                    {
                        // On failure the staged paths are cleared so the same files are not
                        // offered again. Error is published as user-initiated because this runs in
                        // response to the prompt.
                        lock (_stateLock)
                        {
                            ReadyInstallerPath = string.Empty;
                            ReadyDeltaPlanPath = string.Empty;
                        }
                        LastErrorMessage = zl.aox.lF();
                        SetState(DesktopUpdateState.Error, manifest, LastErrorMessage, isUserInitiated: true);
                        return false;
                    }
                }
                else if (manifest == null
                         || string.IsNullOrWhiteSpace(manifest.Sha256)
                         || global::A.E.dsb(installerPath)
                         || !VerifyInstallerFile(installerPath, manifest.Sha256, manifest.SizeBytes))
                {
                    // On the full-setup path the manifest must carry a SHA-256, and the file must
                    // match it and the manifest size exactly. A failure clears the staged paths in
                    // the same way.
                    lock (_stateLock)
                    {
                        ReadyInstallerPath = string.Empty;
                        ReadyDeltaPlanPath = string.Empty;
                    }
                    LastErrorMessage = zl.aox.lf();
                    SetState(DesktopUpdateState.Error, manifest, LastErrorMessage, isUserInitiated: true);
                    return false;
                }

                // A delta launch passes the plan path through A.E.A into the arguments, while a
                // full launch uses a fixed argument. The caller's process id and the active plan
                // path are appended when they are known.
                var args = hasDeltaPlanForApply
                    ? zl.aox.lg() + global::A.E.A(zl.aox.lH() + deltaPlanPath) + zl.aox.lh()
                    : zl.aox.lG();
                if (callerPid > 0)
                    args += string.Format(zl.aox.lI(), callerPid);
                if (!string.IsNullOrEmpty(activePlanPath))
                    args += zl.aox.bG() + global::A.E.A(zl.aox.li() + activePlanPath);

                // With UseShellExecute false, the file is started directly as an executable. Its
                // own folder is the working directory, or UpdatesDir when none can be derived. If
                // the start fails, the exception reaches the outer catch before Project is told to
                // quit.
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = args,
                    WorkingDirectory = Path.GetDirectoryName(installerPath) ?? UpdatesDir,
                    UseShellExecute = false
                });

                // Launch the installer first, then close MS Project.
                try
                {
                    // Quit runs only after the installer has started. pjSave saves any project
                    // that still has changes. A failed Quit is ignored, and the method still
                    // returns true because the installer is already running.
                    if (savedArgApp != null)
                        ((Microsoft.Office.Interop.MSProject._MSProject)savedArgApp).Quit(Microsoft.Office.Interop.MSProject.PjSaveType.pjSave);
                }
                catch { }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the dialogs, the verification or the launch ends in Error
                // with its message. The outer finally still clears the prompt flag.
                LastErrorMessage = ex.Message;
                SetState(DesktopUpdateState.Error, AvailableManifest,
                    zl.aox.lJ() + ex.Message, true);
                return false;
            }
            finally
            {
                lock (_promptLock) { _isPromptOpen = false; }
            }
        }

        /// <summary>
        /// Checks whether MS Project is currently running in the same
        /// Windows session as the caller.
        /// </summary>
        private static bool IsMsProjectRunning()
        {
            try
            {
                // Processes in other Windows sessions, such as another user's, are ignored by
                // comparing SessionId.
                var sessionId = Process.GetCurrentProcess().SessionId;

                // GetProcessesByName returns Process objects that hold handles, so each one is
                // disposed. Reading SessionId from a process that has exited or is not accessible
                // throws, and that process is skipped.
                var projectProcesses = Process.GetProcessesByName(zl.aox.lj());
                bool sameSessionProject = false;
                foreach (var process in projectProcesses)
                {
                    using (process)
                    {
                        try
                        {
                            if (process.SessionId == sessionId) sameSessionProject = true;
                        }
                        catch
                        {
                        }
                    }
                }

                if (sameSessionProject) return true;

                // A second process name is checked next. Its presence alone is not enough: it
                // counts as running only if it confirms over the named pipe below.
                var pm3Processes = Process.GetProcessesByName(zl.aox.lK());
                bool sameSessionPm3 = false;
                foreach (var process in pm3Processes)
                {
                    using (process)
                    {
                        try
                        {
                            if (process.SessionId == sessionId) sameSessionPm3 = true;
                        }
                        catch
                        {
                        }
                    }
                }

                if (!sameSessionPm3) return false;

                try
                {
                    // Connects to the pipe named by SuiteAuthCoordinator.DiscussIpcPipeName on the
                    // server name from zl.aox.CX(). Any exception in this block returns false.
                    using (var client = new NamedPipeClientStream(
                        zl.aox.CX(),
                        SuiteAuthCoordinator.DiscussIpcPipeName,
                        PipeDirection.InOut,
                        PipeOptions.Asynchronous,
                        System.Security.Principal.TokenImpersonationLevel.None))
                    {
                        // Waits at most 300 ms. A timeout throws, which the inner catch turns into
                        // false.
                        client.Connect(300);
                        // If the pipe is not owned by the current user, the method returns false
                        // without sending the request.
                        if (!SuiteAuthCoordinator.IsPipeOwnedByCurrentUser(client))
                            return false;
                        var request = Encoding.UTF8.GetBytes(zl.aox.lk());
                        client.Write(request, 0, request.Length);
                        client.Flush();
                        // ReadLine runs on a pool thread so the wait below can be bounded. The
                        // reader is created with leaveOpen, so disposing it does not close the
                        // pipe, and the using block closes it later.
                        var responseTask = Task.Run(() =>
                        {
                            using (var reader = new StreamReader(client, Encoding.UTF8, false, 64, true))
                                return reader.ReadLine();
                        });
                        // The reply must equal the expected text exactly after trimming, compared
                        // ordinally. With no line within 400 ms, control falls through to false,
                        // so the worst case is about 700 ms in total.
                        if (responseTask.Wait(400))
                            return string.Equals((responseTask.Result ?? string.Empty).Trim(), zl.aox.aj(), StringComparison.Ordinal);
                    }
                }
                catch
                {
                    return false;
                }
            }
            catch { }
            return false;
        }

        // ========== NETWORK ==========

        private async Task<Tuple<DesktopUpdateManifest, string>> FetchRemoteManifestAsync(bool isDevMachine, string activeSetupSha, CancellationToken ct)
        {
            // Holds zero or one base URL. With zero the loop does not run and the result is null
            // with an empty error, so a user check then reports up to date rather than an error.
            var candidateBaseUrls = GetCandidateUpdateBaseUrls();

            var fetchError = string.Empty;
            // 30-second client for the small manifest request. Downloads use a 5-minute client
            // instead.
            var client = HttpClientFactory.Get(TimeSpan.FromSeconds(30));

            foreach (var baseUrl in candidateBaseUrls)
            {
                try
                {
                    // Version, build id and the optional installed setup hash are escaped with
                    // Uri.EscapeDataString. An empty hash leaves its parameter out entirely.
                    var shaParam = string.IsNullOrEmpty(activeSetupSha) ? string.Empty : zl.aox.xJ() + Uri.EscapeDataString(activeSetupSha);
                    var query = zl.aox.xj() + Uri.EscapeDataString(CurrentVersion) + zl.aox.xK() + Uri.EscapeDataString(CurrentBuildId) + shaParam;
                    var requestUri = baseUrl.TrimEnd('/') + zl.aox.xk() + query;
                    using (var request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                    {
                        // no-store asks any cache in between not to keep or serve a stored copy,
                        // so each check sees the current manifest.
                        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
                        request.Headers.TryAddWithoutValidation(zl.aox.Ca(), zl.aox.xL() + CurrentVersion + zl.aox.xl());
                        using (var response = await client.SendAsync(request, ct).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // A non-success status records its numeric code and moves on to
                                // the next base URL.
                                fetchError = string.Format(zl.aox.xM(), (int)response.StatusCode);
                                continue;
                            }

                            var contentLength = response.Content.Headers.ContentLength;
                            // A declared length above 256 KiB is rejected before reading. Bodies
                            // without the header are still capped by ReadContentWithLimitAsync,
                            // which throws past MaxManifestResponseBytes, the same 262,144 bytes.
                            if (contentLength.HasValue && contentLength.Value > 256L * 1024L)
                            {
                                fetchError = zl.aox.xm();
                                continue;
                            }

                            var body = await ReadContentWithLimitAsync(response.Content, MaxManifestResponseBytes, ct).ConfigureAwait(false);
                            // Null for invalid JSON, or when version, sha256 or a positive
                            // size_bytes is missing.
                            var manifest = ParseManifestJson(body);
                            if (manifest == null)
                            {
                                fetchError = zl.aox.xN();
                                continue;
                            }

                            // Set before the signature check because the V1 rule pins the download
                            // URL to this base. Later steps also resolve relative URLs against it.
                            manifest.SourceBaseUrl = baseUrl.TrimEnd('/');
                            bool allowFallbackDevKey = IsTrustedDevBuildOutputPath(isDevMachine, baseUrl);
                            // The signature is checked before the URL rule, so an unsigned
                            // manifest never reaches the download logic.
                            if (!VerifyStoredSignature(manifest, allowFallbackDevKey))
                            {
                                fetchError = zl.aox.xn();
                                continue;
                            }

                            // Even a correctly signed manifest is skipped if its download URL does
                            // not pass IsAllowedDownloadUrl for this base.
                            if (!IsAllowedDownloadUrl(manifest.DownloadUrl, manifest.SourceBaseUrl))
                            {
                                fetchError = zl.aox.xg();
                                continue;
                            }

                            return Tuple.Create(manifest, string.Empty);
                        }
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // An OperationCanceledException while ct is not cancelled comes from the
                    // client timeout. It is recorded and the next base is tried. When ct itself is
                    // cancelled, the filter fails and the general handler below records the
                    // exception text like any other error.
                    fetchError = zl.aox.xO();
                    continue;
                }
                catch (Exception ex)
                {
                    fetchError = ex.Message;
                    continue;
                }
            }

            return Tuple.Create((DesktopUpdateManifest)null, fetchError);
        }

        /// <summary>
        /// Returns null, so the developer-machine branch of the check never replaces the server
        /// candidate.
        /// </summary>
        private DesktopUpdateManifest BuildLocalDevManifest()
        {
            return null;
        }

        private static List<string> GetCandidateUpdateBaseUrls()
        {
            // Takes the server URL from the current license, or a built-in default when the
            // license has none.
            var license = LicenseService.Instance.CurrentLicense;
            var baseUrl = license != null ? license.ServerUrl : null;
            if (string.IsNullOrWhiteSpace(baseUrl))
                baseUrl = zl.aox.ID();

            // A URL that fails the suite's origin check yields an empty list, which turns remote
            // checks off for this process. Otherwise the sanitized form is the single base.
            if (!SuiteSessionVault.IsTrustedEvtarelOrigin(baseUrl))
                return new List<string>();

            var urls = new List<string>();
            var normalized = SuiteSessionVault.SanitizeTrustedServerUrl(baseUrl);
            urls.Add(normalized);
            return urls;
        }

        private static IReadOnlyList<string> GetTrustedPublishKeyXmls(bool allowFallbackDevKey)
        {
            // Keys are tried in list order: the first built-in key, then the key cached by the
            // offline license verifier if present and different, then the second built-in key.
            // Duplicates are skipped, so the same key is never tried twice.
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(zl.aox.iu()))
                candidates.Add(zl.aox.iu());

            try
            {
                var cached = OfflineLicenseVerifier.LoadCachedPublicKeyXml();
                if (!string.IsNullOrWhiteSpace(cached) && !candidates.Contains(cached))
                    candidates.Add(cached);
            }
            catch
            {
                // Auto-update signature verification remains fail-closed when cache lookup is unavailable.
            }

            if (!string.IsNullOrWhiteSpace(zl.aox.iV()) && !candidates.Contains(zl.aox.iV()))
                candidates.Add(zl.aox.iV());

            return candidates;
        }

        /// <summary>
        /// Used at fetch time. It accepts V3, V2 or pinned V1 signatures, chosen by which signature
        /// fields the manifest carries.
        /// </summary>
        internal static bool VerifyStoredSignature(DesktopUpdateManifest manifest, bool allowFallbackDevKey)
        {
            return VerifyManifestSignatureWithKeyXmls(manifest, GetTrustedPublishKeyXmls(allowFallbackDevKey));
        }

        /// <summary>
        /// Accepts only a V3 signature over the full component list. PlanDeltaUpdate uses this
        /// form, so a manifest signed only with V2 or V1 can still install as a full setup, but
        /// never as a delta.
        /// </summary>
        internal static bool VerifyRsaManifestSignature(DesktopUpdateManifest manifest, bool allowFallbackDevKey)
        {
            return VerifyRsaManifestSignatureV3WithKeyXmls(manifest, GetTrustedPublishKeyXmls(allowFallbackDevKey));
        }

        // ========== COMPONENT DELTA & ZIP VERIFICATION ==========

        /// <summary>
        /// Returns the path of the locally installed setup applier, or null if it is missing or fails verification.
        /// </summary>
        private static string FindLocalSetupApplierPath()
        {
            // Looks in the install folder that also holds the installed manifest, not in
            // UpdatesDir. With no expected hash passed in, VerifyLocalSetupApplierFile compares
            // the file with the setup hash in that folder's manifest, when one is recorded.
            var updatesDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                zl.aox.LX(),
                zl.aox.iK());
            var candidate = Path.Combine(updatesDir, zl.aox.lL());
            if (!VerifyLocalSetupApplierFile(candidate))
                return null;
            return candidate;
        }

        /// <summary>
        /// One entry of the server manifest's components object. DataMember names map the
        /// snake_case JSON keys onto these properties.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class AutoUpdateComponentMetadataContract
        {
            [System.Runtime.Serialization.DataMember(Name = "name")]
            public string Name { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "sha256")]
            public string Sha256 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "size_bytes")]
            public long SizeBytes { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "download_url")]
            public string DownloadUrl { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "file_count")]
            public int FileCount { get; set; }
        }

        /// <summary>
        /// Raw server manifest before ParseManifestJson trims it, lower-cases it and fills
        /// defaults. Components is a JSON object keyed by name, which is why every reader enables
        /// UseSimpleDictionaryFormat. The three signature fields match the three payload layouts
        /// checked in VerifyManifestSignatureWithKeyXmls.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class AutoUpdateManifestContract
        {
            [System.Runtime.Serialization.DataMember(Name = "version")]
            public string Version { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "build_id")]
            public string BuildId { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "git_commit")]
            public string GitCommit { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "channel")]
            public string Channel { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "sha256")]
            public string Sha256 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "size_bytes")]
            public long SizeBytes { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "published_at")]
            public string PublishedAt { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "download_url")]
            public string DownloadUrl { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "release_notes")]
            public string ReleaseNotes { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "signature")]
            public string Signature { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "signature_v2")]
            public string SignatureV2 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "signature_v3")]
            public string SignatureV3 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "components")]
            public Dictionary<string, AutoUpdateComponentMetadataContract> Components { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "update_available")]
            public bool UpdateAvailable { get; set; }
        }

        /// <summary>
        /// JSON manifest in the install folder. It holds the installed version and build, the
        /// installed setup hash, and a map from component name to SHA-256 that PlanDeltaUpdate
        /// compares with the server manifest.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class InstalledComponentsManifestContract
        {
            [System.Runtime.Serialization.DataMember(Name = "version")]
            public string Version { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "build_id")]
            public string BuildId { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "setup_sha256")]
            public string SetupSha256 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "components")]
            public Dictionary<string, string> Components { get; set; }
        }

        /// <summary>
        /// One verified component archive in the handoff plan: its absolute ZIP path in UpdatesDir
        /// and the hash and size it was verified against.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class ComponentHandoffMetadataContract
        {
            [System.Runtime.Serialization.DataMember(Name = "name")]
            public string Name { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "zip_path")]
            public string ZipPath { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "sha256")]
            public string Sha256 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "size_bytes")]
            public long SizeBytes { get; set; }
        }

        /// <summary>
        /// One server manifest component copied as listed, including its download URL. All of them
        /// are written into the plan next to SignatureV3.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class DeltaPlanMetadataSigningContract
        {
            [System.Runtime.Serialization.DataMember(Name = "name")]
            public string Name { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "sha256")]
            public string Sha256 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "size_bytes")]
            public long SizeBytes { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "download_url")]
            public string DownloadUrl { get; set; }
        }

        /// <summary>
        /// Handoff plan written by DownloadDeltaIntoClientAsync and read back by
        /// VerifyDeltaPlanBeforeLaunch. SignedComponents lists every manifest component, while
        /// Components lists only the archives that were downloaded or reused.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class DeltaPlanMetadataContract
        {
            [System.Runtime.Serialization.DataMember(Name = "version")]
            public string Version { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "build_id")]
            public string BuildId { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "target_setup_sha256")]
            public string TargetSetupSha256 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "manifest_size_bytes")]
            public long ManifestSizeBytes { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "manifest_download_url")]
            public string ManifestDownloadUrl { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "manifest_channel")]
            public string ManifestChannel { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "signature_v3")]
            public string SignatureV3 { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "signed_components")]
            public List<DeltaPlanMetadataSigningContract> SignedComponents { get; set; }

            [System.Runtime.Serialization.DataMember(Name = "components")]
            public List<ComponentHandoffMetadataContract> Components { get; set; }
        }

        /// <summary>
        /// Returns null for a blank folder, a missing or blank file, or any read or parse error.
        /// Callers treat null as unknown installed state.
        /// </summary>
        private static InstalledComponentsManifestContract ReadInstalledSetupMetadata(string installDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(installDir))
                    return null;

                var installedManifestPath = Path.Combine(installDir, zl.aox.ll());
                if (!File.Exists(installedManifestPath))
                    return null;

                var json = File.ReadAllText(installedManifestPath, Encoding.UTF8).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(InstalledComponentsManifestContract), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    return serializer.ReadObject(stream) as InstalledComponentsManifestContract;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the SHA256 of the installed setup that belongs to the running build,
        /// or an empty string when it cannot be determined.
        /// </summary>
        private static string GetActiveInstalledSetupSha256()
        {
            try
            {
                // The assembly must sit under the install folder. From any other location, such as
                // a build tree, the result is empty and no setup hash is sent or compared.
                var assemblyPath = GetAssemblyPath(typeof(DesktopAutoUpdateService).Assembly);
                var basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), zl.aox.LX(), zl.aox.iK());
                if (string.IsNullOrWhiteSpace(assemblyPath) || !assemblyPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    return string.Empty;

                var rootManifest = ReadInstalledSetupMetadata(basePath);
                // The recorded hash is used only if the manifest names the running version and
                // build and holds a 64-character value, so a manifest rewritten for a newer
                // install is ignored.
                if (rootManifest != null &&
                    string.Equals((rootManifest.Version ?? string.Empty).Trim(), zl.aox.CC(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((rootManifest.BuildId ?? string.Empty).Trim(), zl.aox.It(), StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(rootManifest.SetupSha256) &&
                    rootManifest.SetupSha256.Trim().Length == 64)
                {
                    return rootManifest.SetupSha256.Trim().ToLowerInvariant();
                }

                var installedSetupPath = Path.Combine(basePath, zl.aox.lL());
                // A setup file written after this process started does not describe the running build.
                if (File.Exists(installedSetupPath))
                {
                    using (var me = Process.GetCurrentProcess())
                    {
                        var manifestStamp = File.GetLastWriteTimeUtc(installedSetupPath);
                        var processStart = me.StartTime.ToUniversalTime();
                        // If the process started at time T, a setup file written at T+4 s is still
                        // hashed, while one written at T+6 s is ignored as belonging to a later
                        // install.
                        if (manifestStamp > processStart.AddSeconds(5))
                            return string.Empty;
                    }
                }

                if (!File.Exists(installedSetupPath))
                    return string.Empty;

                // Hashes the whole installed setup file. The digest text is lower-cased so it
                // compares with the lower-cased hashes from the manifests.
                using (var fs = new FileStream(installedSetupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sha = SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(fs)).Replace(zl.aox.Cf(), string.Empty).ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Keeps the active installer and the newest downloaded installers (two in all) and deletes the rest.
        /// Without a pending delta plan, leftover staging files are removed too.
        /// </summary>
        private static void CleanupOldUpdateFiles(string keepInstallerPath, string keepDeltaPlanPath)
        {
            // Deletes old setup files from UpdatesDir. Any I/O error, per file or for the whole
            // pass, is ignored, so cleanup never interrupts a check.
            try
            {
                var updatesDir = UpdatesDir;
                var dirInfo = new DirectoryInfo(updatesDir);

                // Newest first by last write time, so the count-based rule below keeps the most
                // recent downloads.
                var setupFiles = dirInfo.GetFiles(zl.aox.lM())
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ToList();

                int kept = 0;
                foreach (var file in setupFiles)
                {
                    if (!string.IsNullOrWhiteSpace(keepInstallerPath) &&
                        string.Equals(file.FullName, keepInstallerPath, StringComparison.OrdinalIgnoreCase))
                    {
                        kept++;
                        continue;
                    }
                    // With five setup files and the kept one third-newest, the two newest are kept
                    // by count, the kept file raises the count to 3, and the last two are deleted.
                    // If the kept file is the newest, it and the next file survive.
                    if (kept < 2)
                    {
                        kept++;
                        continue;
                    }
                    try { file.Delete(); } catch { }
                }

                // Without a plan to keep, files matching the two other staging patterns are
                // deleted. The startup call and the full-setup download both pass no plan.
                if (string.IsNullOrWhiteSpace(keepDeltaPlanPath))
                {
                    foreach (var leftover in Directory.GetFiles(updatesDir, zl.aox.lm()))
                    {
                        try { File.Delete(leftover); } catch { }
                    }
                    foreach (var leftover in Directory.GetFiles(updatesDir, zl.aox.lN()))
                    {
                        try { File.Delete(leftover); } catch { }
                    }
                }
            }
            catch { }
        }

        // ========== PRIVATE HELPERS ==========

        private void SetState(DesktopUpdateState state, DesktopUpdateManifest manifest, string message, bool isUserInitiated, int? progressPercent = null)
        {
            // State and StatusMessage are written before the event, so handlers reading the
            // properties see the new values. A null message becomes empty. An exception thrown by
            // a handler propagates into the calling code.
            State = state;
            StatusMessage = message ?? string.Empty;
            StateChanged?.Invoke(this, new DesktopUpdateStatusEventArgs
            {
                State = state,
                Manifest = manifest,
                Message = StatusMessage,
                UserInitiated = isUserInitiated,
                DownloadProgressPercent = progressPercent
            });
        }

        /// <summary>
        /// Resolves the on-disk path of an assembly, preferring <c>CodeBase</c> and falling back
        /// to <c>Location</c>.
        /// </summary>
        internal static string GetAssemblyPath(System.Reflection.Assembly assembly)
        {
            // CodeBase is tried first because, when assemblies are shadow-copied, Location points
            // to the cache copy while CodeBase keeps the original file URI. The install-folder
            // prefix tests depend on that original path.
            if (assembly == null) return string.Empty;
            try
            {
                var codeBase = assembly.CodeBase;
                if (!string.IsNullOrWhiteSpace(codeBase))
                {
                    if (Uri.TryCreate(codeBase, UriKind.Absolute, out var uri) && uri.IsFile && !string.IsNullOrWhiteSpace(uri.LocalPath))
                        return uri.LocalPath;
                }
            }
            catch { }

            try { return assembly.Location ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns true when the running assembly was loaded from a build-output tree
        /// rather than the installed product folder.
        /// </summary>
        public static bool IsRunningFromDevBuildOutput(
            string assemblyLocation = null,
            string programsInstallDirOverride = null)
        {
            try
            {
                // A null location means the running assembly. A location or install root passed in
                // replaces the defaults.
                var location = assemblyLocation == null
                    ? GetAssemblyPath(typeof(DesktopAutoUpdateService).Assembly)
                    : assemblyLocation.Trim();
                if (string.IsNullOrWhiteSpace(location))
                    return false;

                // The root is trimmed and given exactly one trailing separator. Then
                // C:\Apps\X\a.dll counts as inside C:\Apps\X, while C:\Apps\X2\a.dll does not.
                var productInstallRoot = (string.IsNullOrWhiteSpace(programsInstallDirOverride)
                        ? Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            zl.aox.LX(),
                            zl.aox.iK())
                        : programsInstallDirOverride.Trim())
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var productPrefix = productInstallRoot + Path.DirectorySeparatorChar;
                // Forward slashes are turned into backslashes so the prefix and fragment tests see
                // one separator form.
                var normalized = location.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                // Normal installed product tree — never treat as dev build output.
                if (normalized.StartsWith(productPrefix, StringComparison.OrdinalIgnoreCase))
                    return false;

                var lower = normalized;
                // Outside the install tree, the path counts as build output only if it contains
                // either of two fragments, ignoring case. Any other location, and any exception,
                // gives false, which leaves updates on.
                return lower.IndexOf(zl.aox.ln(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                       lower.IndexOf(zl.aox.lO(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether the fallback development key may be trusted for this source. Always false.
        /// </summary>
        internal static bool IsTrustedDevBuildOutputPath(bool isDevMachine, string sourceBaseUrl)
        {
            return false;
        }

        /// <summary>
        /// Builds the exact text the V3 signature covers. Any change in field order, trimming,
        /// casing or number formatting here makes every existing V3 signature fail to verify.
        /// </summary>
        public static string BuildCanonicalV3SignaturePayload(DesktopUpdateManifest manifest)
        {
            if (manifest == null) return string.Empty;
            var setupSha = (manifest.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
            var componentsPart = string.Empty;
            if (manifest.Components != null && manifest.Components.Count > 0)
            {
                // Components lacking a name, hash, URL or positive size are left out, which
                // matches the entries ParseManifestJson keeps. The rest are sorted by lower-case
                // name in ordinal order, so the dictionary's own order does not affect the
                // payload.
                var compLines = manifest.Components
                    .Where(c => c.Value != null
                                && !string.IsNullOrWhiteSpace(c.Key)
                                && !string.IsNullOrWhiteSpace(c.Value.Sha256)
                                && c.Value.SizeBytes > 0
                                && !string.IsNullOrWhiteSpace(c.Value.DownloadUrl))
                    .OrderBy(c => (c.Key ?? string.Empty).Trim().ToLowerInvariant(), StringComparer.Ordinal)
                    .Select(c =>
                        (c.Key.Trim().ToLowerInvariant()) + zl.aox.eu() +
                        c.Value.Sha256.Trim().ToLowerInvariant() + zl.aox.DL() +
                        c.Value.SizeBytes.ToString() + zl.aox.DL() +
                        c.Value.DownloadUrl.Trim())
                    .ToArray();
                componentsPart = string.Join(zl.aox.lo(), compLines);
            }

            // Top-level fields are trimmed, the setup hash is lower-cased, and they are joined in
            // a fixed order with the component part last. A manifest with no components ends the
            // payload with an empty component part.
            return (manifest.Version ?? string.Empty).Trim()
                   + zl.aox.n()
                   + (manifest.BuildId ?? string.Empty).Trim()
                   + zl.aox.n()
                   + setupSha
                   + zl.aox.n()
                   + manifest.SizeBytes.ToString()
                   + zl.aox.n()
                   + (manifest.DownloadUrl ?? string.Empty).Trim()
                   + zl.aox.n()
                   + (manifest.Channel ?? string.Empty).Trim()
                   + zl.aox.n()
                   + componentsPart;
        }

        /// <summary>
        /// A V3 signature needs at least one component. A manifest without components can only
        /// verify through V2 or V1 in VerifyManifestSignatureWithKeyXmls.
        /// </summary>
        public static bool VerifyRsaManifestSignatureV3WithKeyXmls(DesktopUpdateManifest manifest, IReadOnlyList<string> keyXmls)
        {
            if (manifest == null || keyXmls == null || keyXmls.Count == 0)
                return false;
            if (string.IsNullOrWhiteSpace(manifest.SignatureV3))
                return false;
            if (manifest.Components == null || manifest.Components.Count == 0)
                return false;

            var canonicalPayload = BuildCanonicalV3SignaturePayload(manifest);
            return VerifyRsaSha256AgainstKeyXmls(canonicalPayload, manifest.SignatureV3, keyXmls);
        }

        /// <summary>
        /// The strongest signature present decides. A non-empty SignatureV3 is checked alone, even
        /// if V2 or V1 would have verified. V2 covers version, build, hash, size, URL and channel.
        /// V1 covers only version, build, hash and size, and is accepted only with the pinned
        /// default download URL.
        /// </summary>
        public static bool VerifyManifestSignatureWithKeyXmls(DesktopUpdateManifest manifest, IReadOnlyList<string> keyXmls)
        {
            if (manifest == null || keyXmls == null || keyXmls.Count == 0)
                return false;

            if (!string.IsNullOrWhiteSpace(manifest.SignatureV3))
                return VerifyRsaManifestSignatureV3WithKeyXmls(manifest, keyXmls);

            var sha = (manifest.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
            // Both the V2 and V1 payloads need a version, a setup hash and a positive size.
            // Without them the manifest is rejected before any key is tried.
            if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(sha) || manifest.SizeBytes <= 0)
                return false;

            if (!string.IsNullOrWhiteSpace(manifest.SignatureV2))
            {
                var signaturePayloadV2 = manifest.Version.Trim()
                                         + zl.aox.n()
                                         + (manifest.BuildId ?? string.Empty).Trim()
                                         + zl.aox.n()
                                         + sha
                                         + zl.aox.n()
                                         + manifest.SizeBytes.ToString()
                                         + zl.aox.n()
                                         + (manifest.DownloadUrl ?? string.Empty).Trim()
                                         + zl.aox.n()
                                         + (manifest.Channel ?? string.Empty).Trim();

                return VerifyRsaSha256AgainstKeyXmls(signaturePayloadV2, manifest.SignatureV2, keyXmls);
            }

            // V1 does not sign the download URL, so the URL must pass IsPinnedV1DownloadUrl before
            // the signature counts.
            if (!string.IsNullOrWhiteSpace(manifest.Signature)
                && IsPinnedV1DownloadUrl(manifest.DownloadUrl, manifest.SourceBaseUrl))
            {
                var signaturePayload = manifest.Version.Trim() + zl.aox.n() + (manifest.BuildId ?? string.Empty).Trim() + zl.aox.n() + sha + zl.aox.n() + manifest.SizeBytes.ToString();
                return VerifyRsaSha256AgainstKeyXmls(signaturePayload, manifest.Signature, keyXmls);
            }

            return false;
        }

        /// <summary>
        /// Decodes the Base64 signature once, then tries each key in order. The first key that
        /// verifies wins. Keys that fail to parse, are shorter than 2048 bits, or throw are
        /// skipped. VerifyData checks a PKCS#1 v1.5 SHA-256 signature over the payload's UTF-8
        /// bytes.
        /// </summary>
        private static bool VerifyRsaSha256AgainstKeyXmls(string canonicalPayload, string signatureBase64, IReadOnlyList<string> keyXmls)
        {
            if (string.IsNullOrWhiteSpace(canonicalPayload) || string.IsNullOrWhiteSpace(signatureBase64) || keyXmls == null || keyXmls.Count == 0)
                return false;

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64.Trim());
            }
            catch
            {
                return false;
            }

            var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
            foreach (var keyXml in keyXmls)
            {
                if (!TryParseRsaPublicKeyXml(keyXml, out var parameters))
                    continue;
                try
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        // PersistKeyInCsp false keeps the imported public key out of the machine's
                        // key containers.
                        try { rsa.PersistKeyInCsp = false; } catch { }
                        rsa.ImportParameters(parameters);
                        if (rsa.KeySize < 2048)
                            continue;
                        using (var sha = new SHA256CryptoServiceProvider())
                        {
                            if (rsa.VerifyData(payloadBytes, sha, signature))
                                return true;
                        }
                    }
                }
                catch
                {
                    // ignore and try the next active key.
                }
            }

            return false;
        }

        private static bool TryParseRsaPublicKeyXml(string keyXml, out RSAParameters parameters)
        {
            parameters = default(RSAParameters);
            // XML over 8192 characters is refused before parsing. The reader settings below repeat
            // this cap and disable DTDs and external resolution.
            if (string.IsNullOrWhiteSpace(keyXml) || keyXml.Length > 8192)
                return false;

            try
            {
                var readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 8192
                };
                using (var reader = new StringReader(keyXml.Trim()))
                using (var xmlReader = XmlReader.Create(reader, readerSettings))
                {
                    string modulus = null;
                    string exponent = null;
                    // After reading element content the reader already stands on the next node.
                    var advance = true;
                    // Reads the text of the two wanted elements wherever they appear and ignores
                    // every other node. Without the advance flag, a value element directly after
                    // another would be skipped by a second Read.
                    while (advance ? xmlReader.Read() : !xmlReader.EOF)
                    {
                        advance = true;
                        if (xmlReader.NodeType != XmlNodeType.Element)
                            continue;
                        if (xmlReader.Name == zl.aox.Jk())
                        {
                            modulus = xmlReader.ReadElementContentAsString();
                            advance = false;
                        }
                        else if (xmlReader.Name == zl.aox.JL())
                        {
                            exponent = xmlReader.ReadElementContentAsString();
                            advance = false;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(modulus) || string.IsNullOrWhiteSpace(exponent))
                        return false;

                    var modulusBytes = Convert.FromBase64String(modulus.Trim());
                    var exponentBytes = Convert.FromBase64String(exponent.Trim());
                    // A modulus under 256 bytes, which is 2048 bits, is refused here, before the
                    // RSA object sees it. An empty exponent is refused too.
                    if (modulusBytes.Length < 256 || exponentBytes.Length == 0)
                        return false;

                    parameters = new RSAParameters
                    {
                        Modulus = modulusBytes,
                        Exponent = exponentBytes
                    };
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsPinnedV1DownloadUrl(string downloadUrl, string sourceBaseUrl)
        {
            // Decides whether a V1-signed manifest may be used. An empty URL or the bare default
            // path is accepted. An absolute URL must pass the origin check and use exactly that
            // path with no query or fragment.
            var fb = (downloadUrl ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(sourceBaseUrl) && !SuiteSessionVault.IsTrustedEvtarelOrigin(sourceBaseUrl))
                return false;
            if (string.IsNullOrEmpty(fb) || string.Equals(fb, zl.aox.Lz(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (!Uri.TryCreate(fb, UriKind.Absolute, out var u) || !SuiteSessionVault.IsTrustedEvtarelOrigin(fb))
                return false;
            if (!string.Equals(u.AbsolutePath, zl.aox.Lz(), StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
                return false;
            // With a usable base without user info, both URLs must be HTTPS on the same host and
            // port. With no usable base, the URL must be HTTPS on one of two fixed hosts.
            if (!string.IsNullOrWhiteSpace(sourceBaseUrl) && Uri.TryCreate(sourceBaseUrl.Trim(), UriKind.Absolute, out var b)
                                                           && string.IsNullOrEmpty(b.UserInfo))
            {
                return string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(b.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(u.Host, b.Host, StringComparison.OrdinalIgnoreCase)
                       && u.Port == b.Port;
            }

            return string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                   && (string.Equals(u.Host, zl.aox.@in(), StringComparison.OrdinalIgnoreCase)
                       || string.Equals(u.Host, zl.aox.iO(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns installed component hashes from the install folder's manifest, or null.
        /// <paramref name="installDirOverride"/> replaces the default install folder.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReadInstalledComponentHashes(string installDirOverride = null)
        {
            try
            {
                // The default folder is the install folder, and a non-blank override replaces it.
                var base_ = string.IsNullOrWhiteSpace(installDirOverride)
                    ? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        zl.aox.LX(),
                        zl.aox.iK())
                    : installDirOverride.Trim();

                var manifestPath = Path.Combine(base_, zl.aox.ll());
                if (!File.Exists(manifestPath))
                    return null;

                var json = File.ReadAllText(manifestPath, Encoding.UTF8).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(InstalledComponentsManifestContract),
                        new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    var installed = serializer.ReadObject(stream) as InstalledComponentsManifestContract;
                    if (installed == null || installed.Components == null || installed.Components.Count == 0)
                        return null;

                    var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in installed.Components)
                    {
                        if (string.IsNullOrWhiteSpace(item.Key) || string.IsNullOrWhiteSpace(item.Value))
                            continue;

                        // Names and hashes are trimmed and lower-cased. Blank entries are skipped,
                        // and a later duplicate name overwrites an earlier one.
                        output[item.Key.Trim().ToLowerInvariant()] = item.Value.Trim().ToLowerInvariant();
                    }

                    // An empty result is returned as null, so callers need only one test, and
                    // PlanDeltaUpdate then declines a delta.
                    return output.Count > 0 ? output : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the setup SHA256 recorded in the installed manifest, or null.
        /// </summary>
        public static string ReadInstalledSetupSha256(string installDirOverride = null)
        {
            try
            {
                var base_ = string.IsNullOrWhiteSpace(installDirOverride)
                    ? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        zl.aox.LX(),
                        zl.aox.iK())
                    : installDirOverride.Trim();

                var manifestPath = Path.Combine(base_, zl.aox.ll());
                if (!File.Exists(manifestPath))
                    return null;

                var json = File.ReadAllText(manifestPath, Encoding.UTF8).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(InstalledComponentsManifestContract),
                        new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    var installed = serializer.ReadObject(stream) as InstalledComponentsManifestContract;
                    var sha = installed != null && !string.IsNullOrWhiteSpace(installed.SetupSha256)
                        ? installed.SetupSha256.Trim().ToLowerInvariant()
                        : null;
                    // The hash is returned only when it is exactly 64 characters after trimming.
                    // Any other value gives null, so the caller skips the hash comparison.
                    return !string.IsNullOrEmpty(sha) && sha.Length == 64 ? sha : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Integrity check for the locally installed setup applier.
        /// When an expected digest is known, the file's hash must match it.
        /// </summary>
        public static bool VerifyLocalSetupApplierFile(string exePath, string expectedSha256 = null)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return false;

            try
            {
                // A true result from A.E.dsb for the path fails the check at once.
                if (global::A.E.dsb(exePath))
                    return false;

                var info = new FileInfo(exePath);
                // The file must be between 1,000,000 and 157,286,400 bytes inclusive.
                if (info.Length < MinValidInstallerBytes || info.Length > MaxValidInstallerBytes)
                    return false;

                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var signature = new byte[2];
                    // The first two bytes must be 0x4D 0x5A, the MZ header that starts Windows
                    // executables.
                    if (fs.Read(signature, 0, 2) != 2 || signature[0] != 0x4D || signature[1] != 0x5A)
                        return false;

                    // An explicit expected hash wins. Otherwise the hash recorded in the installed
                    // manifest next to the file is used. When neither exists, size and header
                    // alone decide.
                    var resolvedExpected = !string.IsNullOrWhiteSpace(expectedSha256)
                        ? expectedSha256.Trim().ToLowerInvariant()
                        : ReadInstalledSetupSha256(Path.GetDirectoryName(exePath));
                    if (!string.IsNullOrEmpty(resolvedExpected))
                    {
                        fs.Position = 0;
                        using (var sha = SHA256.Create())
                        {
                            var hash = sha.ComputeHash(fs);
                            var got = BitConverter.ToString(hash).Replace(zl.aox.Cf(), string.Empty).ToLowerInvariant();
                            if (!string.Equals(got, resolvedExpected, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a delta plan from local installed state and remote candidate state.
        /// </summary>
        public static DeltaUpdatePlan PlanDeltaUpdate(
            DesktopUpdateManifest remote,
            IReadOnlyDictionary<string, string> installedHashes,
            bool hasLocalSetupApplier,
            bool allowFallbackDevKey = false,
            IReadOnlyList<string> keyXmlsForTests = null,
            string currentVersion = null)
        {
            // Needs the installed applier, a component list on the remote manifest and a non-empty
            // installed hash map. Missing any of them gives null, which means the full setup is
            // used.
            if (!hasLocalSetupApplier || remote == null || remote.Components == null || remote.Components.Count == 0 || installedHashes == null || installedHashes.Count == 0)
                return null;

            // Delta updates only apply within the same major version; a major jump needs the full setup.
            if (!string.IsNullOrWhiteSpace(currentVersion))
            {
                var localVer = ParseSemverCore(currentVersion);
                var remoteVer = ParseSemverCore(remote.Version);
                // Installed 3.2.1 with remote 4.0.0 gives null; installed 3.2.1 with remote 3.5.0
                // goes on. An installed version whose major part parses to 0 skips this guard.
                if (localVer.Item1 > 0 && remoteVer.Item1 != localVer.Item1)
                    return null; // major jump → force full Setup
            }

            bool signatureValid;
            // keyXmlsForTests, when given, replaces the built-in and cached keys. Either way, only
            // a V3 signature over the component list is accepted.
            if (keyXmlsForTests != null)
                signatureValid = VerifyRsaManifestSignatureV3WithKeyXmls(remote, keyXmlsForTests);
            else
                signatureValid = VerifyRsaManifestSignature(remote, allowFallbackDevKey);

            if (!signatureValid)
                return null;

            var changed = new List<DesktopUpdateComponent>();
            long totalBytes = 0;

            // Sorted by lower-case name in ordinal order, so ChangedComponents and the download
            // order are the same on every run.
            foreach (var kvp in remote.Components.OrderBy(c => (c.Key ?? string.Empty).Trim().ToLowerInvariant(), StringComparer.Ordinal))
            {
                var comp = kvp.Value;
                if (comp == null)
                    return null;
                // The component's own name wins over the dictionary key. Both are trimmed and
                // lower-cased before the allow-list test.
                var name = string.IsNullOrWhiteSpace(comp.Name) ? (kvp.Key ?? string.Empty).Trim().ToLowerInvariant() : comp.Name.Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(name)
                    || !AllowedComponentNames.Contains(name)
                    || string.IsNullOrWhiteSpace(comp.Sha256)
                    || comp.SizeBytes <= 0
                    || string.IsNullOrWhiteSpace(comp.DownloadUrl))
                {
                    // One bad component aborts the whole plan rather than being skipped, so a
                    // delta never installs a partial component set.
                    return null;
                }

                // An installed component whose hash equals the remote one, ignoring case, is not
                // downloaded. A component missing from the installed map counts as changed.
                if (installedHashes.TryGetValue(name, out var localSha)
                    && string.Equals((localSha ?? string.Empty).Trim(), comp.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                changed.Add(comp);
                totalBytes += comp.SizeBytes;
            }

            if (changed.Count == 0 || totalBytes <= 0)
                return null;

            // If delta payload is not significantly smaller, use full setup.
            if (remote.SizeBytes > 0 && totalBytes >= (long)(remote.SizeBytes * 0.75))
                return null;

            // Reached only when the changed components total less than 75 percent of the full
            // setup size. With an 80,000,000-byte setup the limit is 60,000,000: 59,999,999 bytes
            // of changes build a plan, and 60,000,000 fall back to the full setup.
            return new DeltaUpdatePlan(changed, totalBytes, remote.SizeBytes);
        }

        /// <summary>
        /// Local filesystem guard against zip entries escaping the updates root.
        /// </summary>
        public static bool IsPathInsideDirectory(string candidatePath, string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(directoryPath))
                return false;

            try
            {
                // GetFullPath resolves "." and ".." segments, and the directory gets exactly one
                // trailing separator. C:\U\a.zip is inside C:\U, while C:\U2\a.zip and C:\U itself
                // are not.
                var fullCandidate = Path.GetFullPath(candidatePath.Trim());
                var fullDir = Path.GetFullPath(directoryPath.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var prefix = fullDir + Path.DirectorySeparatorChar;
                return fullCandidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Synchronous local integrity gate over any downloaded per–component ZIP before launch.
        /// </summary>
        public static bool VerifyDeltaComponentZipSync(string zipPath, string updatesDir, string expectedSha256Hex, long expectedSizeBytes)
        {
            if (string.IsNullOrWhiteSpace(zipPath) || string.IsNullOrWhiteSpace(expectedSha256Hex) || !IsPathInsideDirectory(zipPath, updatesDir))
                return false;

            if (!File.Exists(zipPath))
                return false;
            // The file, or any folder above it, being a reparse point, such as a symbolic link or
            // junction, fails the check.
            if (TryIsReparsePointOrUnderReparsePoint(zipPath))
                return false;

            try
            {
                var fi = new FileInfo(zipPath);
                // The size must be positive and at most 157,286,400 bytes. When an expected size
                // is given, it must match exactly.
                if (fi.Length <= 0 || fi.Length > MaxValidInstallerBytes)
                    return false;

                if (expectedSizeBytes > 0 && fi.Length != expectedSizeBytes)
                    return false;

                using (var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var h = new byte[4];
                    // The first four bytes must be 50 4B 03 04, the local-file-header signature of
                    // a ZIP archive.
                    if (fs.Read(h, 0, 4) < 4 || h[0] != 0x50 || h[1] != 0x4B || h[2] != 0x03 || h[3] != 0x04)
                        return false;

                    fs.Position = 0;
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(fs);
                        var got = BitConverter.ToString(hash).Replace(zl.aox.Cf(), string.Empty).ToLowerInvariant();
                        if (!string.Equals(got, expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase))
                            return false;
                    }

                    fs.Position = 0;
                    // leaveOpen keeps the stream usable after the archive is disposed. The outer
                    // using still closes it.
                    using (var archive = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true))
                    {
                        if (archive.Entries.Count == 0 || archive.Entries.Count > MaxDeltaZipEntries)
                            return false;

                        // Entry names are combined with a fixed folder under the temp path only to
                        // test where they would land. Nothing is extracted here.
                        var fullUpdatesPrefix = Path.GetFullPath(Path.Combine(Path.GetTempPath(), zl.aox.lP())).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        var totalUncompressed = 0L;
                        foreach (var entry in archive.Entries)
                        {
                            // entry.Length is the declared uncompressed size, summed across
                            // entries. Three entries of 80 MiB each reach 240 MiB and are rejected
                            // at the third, since the limit is 200 MiB.
                            totalUncompressed += Math.Max(0L, entry.Length);
                            if (totalUncompressed > MaxDeltaUncompressedBytes) return false;
                            var name = entry.FullName ?? string.Empty;
                            // Rejects names containing a null character or a colon, rooted names,
                            // and names starting with either of two prefixes.
                            if (name.IndexOf('\0') >= 0 || Path.IsPathRooted(name) || name.IndexOf(':') >= 0
                                || name.StartsWith(zl.aox.N(), StringComparison.Ordinal) || name.StartsWith(zl.aox.bc(), StringComparison.Ordinal))
                                return false;
                            // After normalization the combined path must stay under the prefix,
                            // which catches ".." segments anywhere in the name.
                            var full = Path.GetFullPath(Path.Combine(fullUpdatesPrefix, name));
                            if (!full.StartsWith(fullUpdatesPrefix, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads and validates a delta plan including all referenced component ZIP files
        /// just before launch.
        /// </summary>
        public static bool VerifyDeltaPlanBeforeLaunch(string deltaPlanPath, string updatesDir, DesktopUpdateManifest manifest)
        {
            // Runs both right after the download and again right before launch. Every failure,
            // including an exception, returns false.
            if (manifest == null || string.IsNullOrWhiteSpace(deltaPlanPath))
                return false;

            if (!IsPathInsideDirectory(deltaPlanPath, updatesDir) || !File.Exists(deltaPlanPath))
                return false;
            if (TryIsReparsePointOrUnderReparsePoint(deltaPlanPath))
                return false;

            try
            {
                var rawJson = File.ReadAllText(deltaPlanPath, Encoding.UTF8);
                var json = rawJson.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                if (string.IsNullOrWhiteSpace(json))
                    return false;
                DeltaPlanMetadataContract plan;
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(DeltaPlanMetadataContract), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    plan = serializer.ReadObject(stream) as DeltaPlanMetadataContract;
                }

                // The plan's version must equal the manifest's, ignoring case, and the plan must
                // list at least one component.
                if (plan == null || !string.Equals(plan.Version, manifest.Version, StringComparison.OrdinalIgnoreCase) || plan.Components == null || plan.Components.Count == 0)
                    return false;

                foreach (var comp in plan.Components)
                {
                    if (comp == null
                        || string.IsNullOrWhiteSpace(comp.Name)
                        || !AllowedComponentNames.Contains(comp.Name.Trim())
                        || string.IsNullOrWhiteSpace(comp.ZipPath)
                        || string.IsNullOrWhiteSpace(comp.Sha256)
                        || comp.SizeBytes <= 0)
                    {
                        return false;
                    }

                    // When the manifest has components, each plan entry must appear there with the
                    // same hash and size. A manifest without components skips this cross-check,
                    // and only the ZIP check below applies.
                    if (manifest.Components != null)
                    {
                        DesktopUpdateComponent remoteComp;
                        if (!manifest.Components.TryGetValue(comp.Name.Trim(), out remoteComp) || remoteComp == null)
                            return false;
                        if (!string.Equals(remoteComp.Sha256, comp.Sha256, StringComparison.OrdinalIgnoreCase)
                            || remoteComp.SizeBytes != comp.SizeBytes)
                        {
                            return false;
                        }
                    }

                    // Each archive is hashed again with the plan's expected hash and exact size,
                    // and it must still lie inside updatesDir.
                    if (!VerifyDeltaComponentZipSync(comp.ZipPath, updatesDir, comp.Sha256, comp.SizeBytes))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<DeltaDownloadResult> DownloadAndVerifyDeltaUpdateWithClientAsync(
            System.Net.Http.HttpClient client,
            string updatesDir,
            DesktopUpdateManifest manifest,
            DeltaUpdatePlan plan,
            Action<int> onProgressPercent = null,
            CancellationToken ct = default(CancellationToken))
        {
            // Returns null without network access when the client, manifest or plan is missing,
            // the plan is empty, updatesDir is blank or the manifest has no base URL.
            if (client == null || manifest == null || plan == null || plan.ChangedComponents == null || plan.ChangedComponents.Count == 0)
                return null;
            if (string.IsNullOrWhiteSpace(updatesDir) || string.IsNullOrWhiteSpace(manifest.SourceBaseUrl))
                return null;

            return await DownloadDeltaIntoClientAsync(client, updatesDir, manifest, plan, ct, onProgressPercent).ConfigureAwait(false);
        }

        /// <summary>
        /// Goes through the components in plan order. A final ZIP that already verifies is reused;
        /// otherwise the component downloads to a temp file, is verified and moved into place. The
        /// plan is then written through a temp file. Failures return null and delete only the temp
        /// files, so finished archives stay for later reuse.
        /// </summary>
        private static async Task<DeltaDownloadResult> DownloadDeltaIntoClientAsync(
            System.Net.Http.HttpClient client,
            string updatesDir,
            DesktopUpdateManifest manifest,
            DeltaUpdatePlan plan,
            CancellationToken ct,
            Action<int> onProgressPercent)
        {
            // Temporary component downloads; deleted on cancellation or failure.
            var ownedFiles = new List<string>();

            try
            {
                Directory.CreateDirectory(updatesDir);

                var totalBytes = plan.TotalDeltaBytes;
                var completedBytes = 0L;
                var lastReportedPct = -1;
                var handoffComponents = new List<ComponentHandoffMetadataContract>();

                foreach (var component in plan.ChangedComponents)
                {
                    // Names and URLs are checked again here because the method is public and may
                    // receive a plan that PlanDeltaUpdate did not build.
                    if (component == null || !AllowedComponentNames.Contains((component.Name ?? string.Empty).Trim()))
                        return null;
                    if (!IsAllowedDownloadUrl(component.DownloadUrl, manifest.SourceBaseUrl))
                        return null;

                    // The first eight hash characters in the file name keep different builds of
                    // one component apart. The same component with the same hash maps to the same
                    // file and can be reused.
                    var shaPrefix = component.Sha256.Length >= 8 ? component.Sha256.Substring(0, 8) : component.Sha256;
                    var safeName = SanitizeFileNameToken(component.Name);
                    var zipPath = Path.Combine(updatesDir, zl.aox.xD() + safeName + zl.aox.fJ() + shaPrefix + zl.aox.xd());
                    var tempZipPath = zipPath + zl.aox.Vv();
                    ownedFiles.Add(tempZipPath);

                    // A reused archive counts toward completedBytes but raises no progress until
                    // the next download writes data.
                    if (File.Exists(zipPath) && VerifyDeltaComponentZipSync(zipPath, updatesDir, component.Sha256, component.SizeBytes))
                    {
                        completedBytes += component.SizeBytes;
                        handoffComponents.Add(new ComponentHandoffMetadataContract
                        {
                            Name = component.Name,
                            ZipPath = zipPath,
                            Sha256 = component.Sha256,
                            SizeBytes = component.SizeBytes
                        });
                        continue;
                    }

                    TryDeleteFileNoThrow(tempZipPath);

                    var downloadUrl = ResolveDownloadUrl(component.DownloadUrl, manifest.SourceBaseUrl);
                    using (var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                    {
                        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode) return null;
                            // The response may not exceed the component's declared size, nor the
                            // global cap. A 5,000,000-byte component aborts if the server declares
                            // or sends more.
                            var effectiveMax = Math.Min(component.SizeBytes, MaxValidInstallerBytes);
                            var contentLength = response.Content.Headers.ContentLength;
                            if (contentLength.HasValue && contentLength.Value > effectiveMax)
                                return null;

                            // Captures the bytes finished before this component, so the progress
                            // closure computes an overall percentage.
                            var offsetBase = completedBytes;
                            Action<long> innerProgress = delta =>
                            {
                                if (totalBytes <= 0 || onProgressPercent == null) return;
                                // With 4,000,000 bytes in total, 1,000,000 already done and
                                // 1,000,000 copied of this component, progress is 50.
                                // lastReportedPct only rises, so each percentage is reported at
                                // most once, and callback exceptions are ignored.
                                var overall = (offsetBase + delta) * 100L / totalBytes;
                                var clampedPct = (int)Math.Max(0, Math.Min(100L, overall));
                                if (clampedPct > lastReportedPct)
                                {
                                    lastReportedPct = clampedPct;
                                    try { onProgressPercent(clampedPct); } catch { }
                                }
                            };

                            // ResponseHeadersRead streams the body straight to disk instead of
                            // buffering it in memory first.
                            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var outFile = new FileStream(tempZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
                            {
                                await CopyStreamWithLimitAsync(responseStream, outFile, effectiveMax, innerProgress, ct).ConfigureAwait(false);
                            }
                        }
                    }

                    // The temp file must pass the full ZIP check, including the exact size, before
                    // it replaces the final name.
                    if (!VerifyDeltaComponentZipSync(tempZipPath, updatesDir, component.Sha256, component.SizeBytes))
                    {
                        TryDeleteFileNoThrow(tempZipPath);
                        return null;
                    }

                    // The existing file is deleted first because File.Move on .NET Framework does
                    // not overwrite an existing target.
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);
                    File.Move(tempZipPath, zipPath);
                    completedBytes += component.SizeBytes;
                    handoffComponents.Add(new ComponentHandoffMetadataContract
                    {
                        Name = component.Name,
                        ZipPath = zipPath,
                        Sha256 = component.Sha256,
                        SizeBytes = component.SizeBytes
                    });
                }

                // Write the handoff plan listing the verified component archives.
                var safeVer = SanitizeFileNameToken(manifest.Version);
                var safeBuild = SanitizeFileNameToken(manifest.BuildId);
                // The plan name uses the sanitized version and build id, so downloading the same
                // build again overwrites its plan.
                var finalDeltaPlanPath = Path.Combine(updatesDir, zl.aox.xE() + safeVer + zl.aox.fJ() + safeBuild + zl.aox.xe());
                var tempDeltaPlanPath = finalDeltaPlanPath + zl.aox.iF();

                var signedComponents = new List<DeltaPlanMetadataSigningContract>();
                // Every manifest component is copied into SignedComponents, changed or not,
                // alongside SignatureV3.
                if (manifest.Components != null)
                {
                    foreach (var kv in manifest.Components)
                    {
                        if (kv.Value == null || string.IsNullOrWhiteSpace(kv.Key))
                            continue;

                        signedComponents.Add(new DeltaPlanMetadataSigningContract
                        {
                            Name = kv.Key.Trim(),
                            Sha256 = kv.Value.Sha256 ?? string.Empty,
                            SizeBytes = kv.Value.SizeBytes,
                            DownloadUrl = kv.Value.DownloadUrl ?? string.Empty
                        });
                    }
                }

                var plan_ = new DeltaPlanMetadataContract
                {
                    Version = manifest.Version,
                    BuildId = manifest.BuildId,
                    TargetSetupSha256 = manifest.Sha256,
                    ManifestSizeBytes = manifest.SizeBytes,
                    ManifestDownloadUrl = manifest.DownloadUrl ?? string.Empty,
                    ManifestChannel = manifest.Channel ?? string.Empty,
                    SignatureV3 = manifest.SignatureV3 ?? string.Empty,
                    SignedComponents = signedComponents,
                    Components = handoffComponents
                };

                // Written to a temp file first and then moved, so the final plan name never points
                // at a half-written file.
                using (var stream = new FileStream(tempDeltaPlanPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var serializer = new DataContractJsonSerializer(typeof(DeltaPlanMetadataContract), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    serializer.WriteObject(stream, plan_);
                }

                if (File.Exists(finalDeltaPlanPath))
                    File.Delete(finalDeltaPlanPath);
                File.Move(tempDeltaPlanPath, finalDeltaPlanPath);

                // The reported size is the planned delta total, and it includes components reused
                // from earlier downloads.
                return new DeltaDownloadResult(finalDeltaPlanPath, plan.TotalDeltaBytes);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the temp files are deleted and the exception is rethrown, so the
                // caller sees the cancellation.
                foreach (var f in ownedFiles)
                    TryDeleteFileNoThrow(f);
                throw;
            }
            catch
            {
                foreach (var f in ownedFiles)
                    TryDeleteFileNoThrow(f);
                return null;
            }
        }

        /// <summary>
        /// The declared size must be between 1,000,000 and 157,286,400 bytes before anything is
        /// downloaded.
        /// </summary>
        private async Task<string> DownloadNewInstallerAsync(DesktopUpdateManifest manifest, CancellationToken ct)
        {
            if (manifest.SizeBytes < 1000000 || manifest.SizeBytes > MaxValidInstallerBytes)
            {
                LastErrorMessage = string.Format(zl.aox.xF(), manifest.SizeBytes);
                return null;
            }

            // The setup file name combines the sanitized version, build id and first eight hash
            // characters. An earlier download of the same build that still verifies is returned
            // without network access.
            var shaPrefix = manifest.Sha256.Length >= 8 ? manifest.Sha256.Substring(0, 8) : manifest.Sha256;
            var safeVer = SanitizeFileNameToken(manifest.Version);
            var safeBuild = SanitizeFileNameToken(manifest.BuildId);
            var installerPath = Path.Combine(UpdatesDir, zl.aox.xf() + safeVer + zl.aox.fJ() + safeBuild + zl.aox.fJ() + shaPrefix + zl.aox.xG());
            var tempPath = installerPath + zl.aox.Vv();

            if (File.Exists(installerPath) && VerifyInstallerFile(installerPath, manifest.Sha256, manifest.SizeBytes))
                return installerPath;

            if (File.Exists(tempPath)) { try { File.Delete(tempPath); } catch { } }

            try
            {
                var effectiveMaxBytes = Math.Min(manifest.SizeBytes, MaxValidInstallerBytes);

                // A manifest with an existing local source file is copied from disk. No URL rules
                // apply, but the result is verified below like a download.
                if (!string.IsNullOrWhiteSpace(manifest.LocalSourceExePath) && File.Exists(manifest.LocalSourceExePath))
                {
                    using (var localInputStream = new FileStream(manifest.LocalSourceExePath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024, useAsync: true))
                    using (var localOutFile = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
                        await CopyStreamWithLimitAsync(localInputStream, localOutFile, effectiveMaxBytes, null, ct).ConfigureAwait(false);
                }
                else if (!string.IsNullOrWhiteSpace(manifest.SourceBaseUrl))
                {
                    // A missing download URL falls back to a fixed default, which is then checked
                    // against the base like any other URL.
                    var downloadUrl = string.IsNullOrWhiteSpace(manifest.DownloadUrl) ? zl.aox.Lz() : manifest.DownloadUrl.Trim();
                    if (!IsAllowedDownloadUrl(downloadUrl, manifest.SourceBaseUrl))
                    {
                        LastErrorMessage = zl.aox.xg();
                        return null;
                    }

                    var resolvedUrl = ResolveDownloadUrl(downloadUrl, manifest.SourceBaseUrl);
                    var client = HttpClientFactory.Get(TimeSpan.FromMinutes(5));
                    using (var request = new HttpRequestMessage(HttpMethod.Get, resolvedUrl))
                    {
                        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                LastErrorMessage = string.Format(zl.aox.xH(), (int)response.StatusCode);
                                return null;
                            }
                            var contentLength = response.Content.Headers.ContentLength;
                            // A declared length above the manifest size is rejected before
                            // reading. Bodies without the header are cut off by
                            // CopyStreamWithLimitAsync.
                            if (contentLength.HasValue && contentLength.Value > effectiveMaxBytes)
                            {
                                LastErrorMessage = zl.aox.xh();
                                return null;
                            }
                            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var outFile = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true))
                                await CopyStreamWithLimitAsync(responseStream, outFile, effectiveMaxBytes, null, ct).ConfigureAwait(false);
                        }
                    }
                }
                else
                {
                    LastErrorMessage = zl.aox.xI();
                    return null;
                }

                // The temp file must match the manifest's exact size and SHA-256 and start with
                // the MZ header. Otherwise it is deleted.
                if (!VerifyInstallerFile(tempPath, manifest.Sha256, manifest.SizeBytes))
                {
                    try { File.Delete(tempPath); } catch { }
                    LastErrorMessage = zl.aox.xi();
                    return null;
                }

                if (File.Exists(installerPath)) File.Delete(installerPath);
                // Moved into place only after verification. The cleanup that follows keeps this
                // file and deletes older setups and staging leftovers.
                File.Move(tempPath, installerPath);
                CleanupOldUpdateFiles(installerPath, string.Empty);
                return installerPath;
            }
            catch (OperationCanceledException)
            {
                if (!string.IsNullOrWhiteSpace(tempPath)) { try { File.Delete(tempPath); } catch { } }
                throw;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrWhiteSpace(tempPath)) { try { File.Delete(tempPath); } catch { } }
                LastErrorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Bytes are counted before buffering, and passing maxBytes throws InvalidDataException.
        /// With 8192-byte chunks and a 262,144-byte limit, 32 full chunks are accepted and one more
        /// byte throws. A UTF-8 BOM survives decoding as U+FEFF, which ParseManifestJson trims.
        /// </summary>
        internal static async Task<string> ReadContentWithLimitAsync(HttpContent content, int maxBytes, CancellationToken cancellationToken)
        {
            using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[8192];
                var total = 0;
                while (true)
                {
                    var read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false);
                    if (read <= 0) break;
                    total += read;
                    if (total > maxBytes)
                        throw new InvalidDataException(string.Format(zl.aox.xo(), maxBytes));
                    buffer.Write(chunk, 0, read);
                }

                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        public static async Task<long> CopyStreamWithLimitAsync(Stream source, Stream destination, long maxBytes, Action<long> onProgress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (source == null) throw new ArgumentNullException(zl.aox.JR());
            if (destination == null) throw new ArgumentNullException(zl.aox.xb());

            // Any limit above MaxValidInstallerBytes is lowered to it, and a limit of zero or less
            // throws before reading.
            var effectiveMaxBytes = Math.Min(maxBytes, MaxValidInstallerBytes);
            if (effectiveMaxBytes <= 0) throw new InvalidDataException(zl.aox.xC());

            var buffer = new byte[80 * 1024];
            long total = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                if (read <= 0) break;
                total += read;
                // Throws before writing the chunk that crosses the limit, so at most the limit is
                // written. The partial output file is left for the caller to delete.
                if (total > effectiveMaxBytes)
                    throw new InvalidDataException(string.Format(zl.aox.xc(), effectiveMaxBytes));
                await destination.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                // Progress receives the running total for this copy, not the size of each chunk.
                onProgress?.Invoke(total);
            }

            return total;
        }

        /// <summary>
        /// Unlike the other file checks this has no try block, so I/O errors propagate to the
        /// caller.
        /// </summary>
        public static bool VerifyInstallerFile(string exePath, string expectedSha256Hex, long expectedSizeBytes)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return false;

            var info = new FileInfo(exePath);
            if (info.Length <= 0 || info.Length > MaxValidInstallerBytes)
                return false;
            // A positive expected size must match exactly. Without one, the file must be at least
            // 1,000,000 bytes. A missing expected hash always fails, even for a file that passes
            // the header test.
            if (expectedSizeBytes > 0 && info.Length != expectedSizeBytes)
                return false;
            if (expectedSizeBytes <= 0 && info.Length < MinValidInstallerBytes)
                return false;

            using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read, 80 * 1024))
            {
                var header = new byte[2];
                if (fs.Read(header, 0, 2) < 2 || header[0] != 0x4D || header[1] != 0x5A)
                    return false;

                if (string.IsNullOrWhiteSpace(expectedSha256Hex))
                    return false;

                fs.Position = 0;
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(fs);
                    var got = BitConverter.ToString(hash).Replace(zl.aox.Cf(), string.Empty).ToLowerInvariant();
                    return string.Equals(got, expectedSha256Hex.Trim(), StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Never offers a build whose setup hash equals the installed one, ignoring case. When
        /// either hash is empty, only the version comparison decides.
        /// </summary>
        public static bool ShouldOfferUpdate(DesktopUpdateManifest remote, string currentVersion, string currentBuildId, string activeInstalledSetupSha256)
        {
            if (remote == null) return false;

            // Never offer a build whose setup hash matches the setup that is already installed.
            var remoteSha = (remote.Sha256 ?? string.Empty).Trim();
            var activeSha = (activeInstalledSetupSha256 ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(activeSha)
                && !string.IsNullOrEmpty(remoteSha)
                && string.Equals(activeSha, remoteSha, StringComparison.OrdinalIgnoreCase))
                return false;

            return IsUpdateNewer(currentVersion, currentBuildId, remote.Version, remote.BuildId);
        }

        public static bool IsUpdateNewer(string currentVersion, string currentBuildId, string remoteVersion, string remoteBuildId)
        {
            // Major, minor and patch are compared as numbers, so remote 2.10.0 is newer than local
            // 2.9.5.
            var rv = ParseSemverCore(remoteVersion);
            var lv = ParseSemverCore(currentVersion);

            if (rv.Item1 != lv.Item1) return rv.Item1 > lv.Item1;
            if (rv.Item2 != lv.Item2) return rv.Item2 > lv.Item2;
            if (rv.Item3 != lv.Item3) return rv.Item3 > lv.Item3;

            var rb = (remoteBuildId ?? string.Empty).Trim();
            var lb = (currentBuildId ?? string.Empty).Trim();
            // With equal versions, non-empty build ids are compared ordinally as text. b120 is not
            // newer than b99, because '1' sorts before '9'.
            if (!string.IsNullOrEmpty(rb) && !string.IsNullOrEmpty(lb))
                return string.CompareOrdinal(rb, lb) > 0;
            // With equal versions, a remote build id against an empty local one counts as newer.
            // Both empty counts as not newer.
            return !string.IsNullOrEmpty(rb) && string.IsNullOrEmpty(lb);
        }

        private static Tuple<int, int, int> ParseSemverCore(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return Tuple.Create(0, 0, 0);

            // A leading v is dropped, and anything after '+' or '-' is cut. "v2.10.3-beta+7" gives
            // (2, 10, 3), "2.x" gives (2, 0, 0), and null gives (0, 0, 0).
            var trimmed = v.Trim().TrimStart('v', 'V');
            var plus = trimmed.IndexOf('+');
            if (plus >= 0) trimmed = trimmed.Substring(0, plus);
            var dash = trimmed.IndexOf('-');
            if (dash >= 0) trimmed = trimmed.Substring(0, dash);

            var parts = trimmed.Split('.');
            var major = parts.Length > 0 && int.TryParse(parts[0], out var m) ? m : 0;
            var minor = parts.Length > 1 && int.TryParse(parts[1], out var mi) ? mi : 0;
            var patch = parts.Length > 2 && int.TryParse(parts[2], out var p) ? p : 0;

            return Tuple.Create(major, minor, patch);
        }

        public static DesktopUpdateManifest ParseManifestJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;

            try
            {
                // Leading BOM and whitespace are trimmed before the text is re-encoded for
                // DataContractJsonSerializer. Any parse error returns null.
                var normalizedJson = json.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                AutoUpdateManifestContract raw;
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(normalizedJson)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(AutoUpdateManifestContract), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    raw = serializer.ReadObject(stream) as AutoUpdateManifestContract;
                }

                if (raw == null) return null;

                var version = (raw.Version ?? string.Empty).Trim();
                var sha256 = (raw.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
                // A manifest needs a version, a setup hash and a positive size. Without any of
                // them it is discarded, before signatures are looked at.
                if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(sha256) || raw.SizeBytes <= 0)
                    return null;

                Dictionary<string, DesktopUpdateComponent> components = null;
                if (raw.Components != null && raw.Components.Count > 0)
                {
                    var parsedComponents = new Dictionary<string, DesktopUpdateComponent>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in raw.Components)
                    {
                        if (string.IsNullOrWhiteSpace(item.Key) || item.Value == null)
                            continue;

                        // Component keys are trimmed and lower-cased. Unknown names are kept,
                        // since the server's V3 signature covers every component, and
                        // PlanDeltaUpdate sends such a manifest to the full setup.
                        var name = item.Key.Trim().ToLowerInvariant();

                        var compSha256 = (item.Value.Sha256 ?? string.Empty).Trim().ToLowerInvariant();
                        var compSize = item.Value.SizeBytes;
                        // A component without a URL gets a fixed prefix plus its name, and this is
                        // the form that goes into the V3 payload.
                        var compUrl = string.IsNullOrWhiteSpace(item.Value.DownloadUrl) ? zl.aox.lp() + name : item.Value.DownloadUrl.Trim();
                        if (string.IsNullOrEmpty(compSha256) || compSize <= 0 || string.IsNullOrEmpty(compUrl))
                            continue;

                        parsedComponents[name] = new DesktopUpdateComponent(
                            name,
                            compSha256,
                            compSize,
                            compUrl,
                            item.Value.FileCount);
                    }

                    // A component object with no usable entry becomes null, which rules out V3
                    // signatures and delta plans for this manifest.
                    if (parsedComponents.Count > 0)
                        components = parsedComponents;
                }

                // Channel and download URL fall back to fixed defaults. The other text fields are
                // trimmed, and a missing one becomes empty.
                return new DesktopUpdateManifest
                {
                    Version = version,
                    BuildId = (raw.BuildId ?? string.Empty).Trim(),
                    GitCommit = (raw.GitCommit ?? string.Empty).Trim(),
                    Channel = string.IsNullOrWhiteSpace(raw.Channel) ? zl.aox.LZ() : raw.Channel.Trim(),
                    Sha256 = sha256,
                    SizeBytes = raw.SizeBytes,
                    PublishedAt = (raw.PublishedAt ?? string.Empty).Trim(),
                    DownloadUrl = string.IsNullOrWhiteSpace(raw.DownloadUrl) ? zl.aox.Lz() : raw.DownloadUrl.Trim(),
                    ReleaseNotes = (raw.ReleaseNotes ?? string.Empty).Trim(),
                    Signature = (raw.Signature ?? string.Empty).Trim(),
                    SignatureV2 = (raw.SignatureV2 ?? string.Empty).Trim(),
                    SignatureV3 = (raw.SignatureV3 ?? string.Empty).Trim(),
                    Components = components,
                    UpdateAvailable = raw.UpdateAvailable
                };
            }
            catch
            {
                return null;
            }
        }

        private static bool TryIsReparsePointOrUnderReparsePoint(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                return false;
            try
            {
                // Walks from the full path up toward the root, checking every part that exists.
                // The drive root itself is not tested.
                var full = Path.GetFullPath(fullPath.Trim());
                var root = Path.GetPathRoot(full);
                var cur = full;
                while (!string.IsNullOrEmpty(cur) && !string.Equals(cur, root, StringComparison.OrdinalIgnoreCase))
                {
                    if ((System.IO.File.Exists(cur) || System.IO.Directory.Exists(cur)))
                    {
                        if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                            return true;
                    }
                    cur = Path.GetDirectoryName(cur);
                }
                return false;
            }
            catch
            {
                // Any exception counts as a reparse point, so a path that cannot be inspected
                // fails the check.
                return true;
            }
        }

        private static void TryDeleteFileNoThrow(string fullPath)
        {
            // Deletes a file that exists and ignores any failure, so cleanup never replaces the
            // original error or cancellation.
            try { if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath)) File.Delete(fullPath); } catch { }
        }

        private static bool IsAllowedLoopbackUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && (u.IsLoopback || string.Equals(u.Host, zl.aox.iO(), StringComparison.OrdinalIgnoreCase));
        }

        private static string SanitizeFileNameToken(string value)
        {
            // Keeps only letters, digits, '.', '-' and '_'. "1.2.0+build/7" becomes "1.2.0build7".
            // Blank input, or input with nothing left, gives a fixed fallback token.
            if (string.IsNullOrWhiteSpace(value)) return zl.aox.bi();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_')
                    sb.Append(ch);
            }
            if (sb.Length <= 0) return zl.aox.bi();
            return sb.ToString();
        }

        public static bool IsAllowedDownloadUrl(string downloadUrl, string sourceBaseUrl)
        {
            // The base must pass the origin check. Control characters and backslashes are refused,
            // and so is text starting with one fixed prefix.
            if (string.IsNullOrWhiteSpace(downloadUrl))
                return false;
            if (!SuiteSessionVault.IsTrustedEvtarelOrigin(sourceBaseUrl))
                return false;

            var v = downloadUrl.Trim();
            foreach (var ch in v)
            {
                if (char.IsControl(ch))
                    return false;
            }

            if (v.StartsWith(zl.aox.LG(), StringComparison.Ordinal) || v.IndexOf('\\') >= 0)
                return false;

            // A relative URL starting with the root prefix is allowed only under an HTTPS base
            // without user info.
            if (v.StartsWith(zl.aox.N(), StringComparison.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(sourceBaseUrl) || !Uri.TryCreate(sourceBaseUrl.Trim(), UriKind.Absolute, out var b)
                                                            || !string.IsNullOrEmpty(b.UserInfo))
                    return false;

                if (string.Equals(b.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }

            Uri u;
            if (!Uri.TryCreate(v, UriKind.Absolute, out u))
                return false;
            if (!string.IsNullOrEmpty(u.UserInfo))
                return false;
            if (!(SuiteSessionVault.IsTrustedEvtarelOrigin(v)) || !(Uri.TryCreate(sourceBaseUrl, UriKind.Absolute, out var base_)))
                return false;

            // An absolute URL must pass the origin check, have no user info, and match the base's
            // scheme, host and port exactly.
            return string.Equals(u.Scheme, base_.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(u.Host, base_.Host, StringComparison.OrdinalIgnoreCase) && u.Port == base_.Port;
        }

        private static string ResolveDownloadUrl(string downloadUrl, string sourceBaseUrl)
        {
            // Text starting with either absolute-URL prefix, ignoring case, is returned unchanged.
            // Anything else is joined to the base after trailing slashes are trimmed from the base
            // and leading ones from the URL.
            if (downloadUrl.StartsWith(zl.aox.kP(), StringComparison.OrdinalIgnoreCase)
                || downloadUrl.StartsWith(zl.aox.ko(), StringComparison.OrdinalIgnoreCase))
                return downloadUrl;

            return sourceBaseUrl.TrimEnd('/') + zl.aox.N() + downloadUrl.TrimStart('/');
        }
    }
}
