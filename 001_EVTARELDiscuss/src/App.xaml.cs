/*
 * Starts Discuss: one instance per Windows user (a second start forwards its command line over
 * the instance pipe and exits), the tray icon, the instance pipe server that takes suite sign-in
 * changes and task targets from the Scheduler, and the main window, shown or started in the tray
 * with --minimized (the installer's autostart). The tray owns the app's lifetime: closing the
 * window hides it, Exit in the tray menu or an update restart ends the process through
 * ExitApplicationCleanly.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss;

public partial class App : Application
{
    private Mutex? _instanceMutex;
    private CancellationTokenSource? _pipeCts;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    private Action? _pendingBalloonClick;
    private MainWindow? _mainWindow;
    private bool _isExiting;

    /// <summary>"EVTAREL_Discuss_IPC_" plus the user's 12-hex SID hash, the scheme of the Scheduler's pipe.</summary>
    internal static string InstancePipeName => SchedulerFocusIpcClient.GetUserScopedPipeName(DiscussInstanceIpc.PipeNamePrefix);

    private static string InstanceMutexName => SchedulerFocusIpcClient.GetUserScopedPipeName(DiscussInstanceIpc.InstanceMutexPrefix);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = DiscussInstanceIpc.ParseCommandLine(e.Args);

        _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            // Another Discuss runs for this user: it gets this start's request and this process ends.
            foreach (var message in DiscussInstanceIpc.BuildForwardMessages(options))
            {
                if (!DiscussInstanceIpc.TrySend(message, InstancePipeName))
                    DiscussDiagnosticLogger.Warn("ipc", "The running instance did not take " + message.Split('|')[0]);
            }
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown(0);
            return;
        }

        DiscussPerfTracer.Initialize(e.Args, options.IsExternalUri);
        ThemeManager.EnsureResourcesLoaded();

        _mainWindow = new MainWindow(() => !_isExiting && _trayIcon != null, RestoreMainWindow, ShowTrayBalloon);
        MainWindow = _mainWindow;
        CreateTrayIcon();
        StartInstancePipeServer();
        SessionEnding += (_, _) => ExitApplicationCleanly(false);
        // Errors nothing else caught go to Sentinel: on the UI thread the app carries on with a
        // short note (MainWindow.ShowSentinelRecoveryToast), elsewhere the process is ending.
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            if (DiscussSentinelService.Shared.CaptureException(args.Exception, "ui:dispatcher"))
                _mainWindow?.ShowSentinelRecoveryToast();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                DiscussSentinelService.Shared.CaptureException(ex, "app:unhandled", isFatal: true, isCrash: true);
        };

        // A toast activation starts the process only to receive the activation; the window is
        // shown by the action if it needs to be.
        var toastActivated = Array.Exists(e.Args, a => string.Equals(a, ToastNotificationActivator.ToastActivatedArg, StringComparison.OrdinalIgnoreCase));
        var inTray = options.StartMinimized || toastActivated;
        if (!inTray)
            _mainWindow.Show();
        _ = StartMainWindowAsync(_mainWindow, options.Target);
    }

    private static async Task StartMainWindowAsync(MainWindow window, LaunchTarget? target)
    {
        await window.InitializeForBackgroundTrayAsync();
        if (target != null)
            await window.HandleExternalTaskTargetAsync(target, bringToFront: target.ShouldActivate);
    }

    /// <summary>
    /// Ends the app: the tray icon and pipe server go first, then the main window tears the
    /// session down (applying a staged update on the way out unless one is already being applied),
    /// the perf trace is flushed and the instance mutex released.
    /// </summary>
    public void ExitApplicationCleanly(bool isApplyingUpdate)
    {
        if (_isExiting)
            return;
        _isExiting = true;

        try { _pipeCts?.Cancel(); } catch { /* ignore */ }
        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        try { _mainWindow?.DisposeAndClose(isApplyingUpdate); }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("app", "dispose_main_window", ex); }

        DiscussPerfTracer.FlushAndShutdown();
        try { _instanceMutex?.ReleaseMutex(); } catch { /* not owned any more */ }
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        Shutdown(0);
    }

    private void RestoreMainWindow()
    {
        var window = _mainWindow;
        if (window == null || _isExiting)
            return;
        var wasHidden = !window.IsVisible;
        window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        if (wasHidden)
            window.PrepareForForegroundDisplay();
    }

    #region Tray

    private void CreateTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open EVTAREL Discuss", null, (_, _) => RestoreMainWindow());
        menu.Items.Add("Check for updates", null, (_, _) => _ = _mainWindow?.CheckForUpdatesFromMenuAsync());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplicationCleanly(false));

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "EVTAREL Discuss",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _trayIcon.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
                RestoreMainWindow();
        };
        _trayIcon.BalloonTipClicked += (_, _) =>
        {
            var action = _pendingBalloonClick;
            _pendingBalloonClick = null;
            action?.Invoke();
        };
    }

    /// <summary>The tray balloon stands in for a Windows notification where those are off or unavailable.</summary>
    private void ShowTrayBalloon(string title, string body, Action onClick)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_trayIcon == null)
                return;
            _pendingBalloonClick = onClick;
            _trayIcon.ShowBalloonTip(5000, title, body, System.Windows.Forms.ToolTipIcon.Info);
        }));
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            var info = GetResourceStream(new Uri("pack://application:,,,/EVTAREL.Discuss;component/Resources/logo.ico"));
            if (info?.Stream != null)
            {
                using var stream = info.Stream;
                return new System.Drawing.Icon(stream);
            }
        }
        catch (Exception ex)
        {
            DiscussDiagnosticLogger.TraceSwallowed("app", "load_tray_icon", ex);
        }

        return System.Drawing.SystemIcons.Application;
    }

    #endregion

    #region Instance pipe

    private void StartInstancePipeServer()
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;
        _ = Task.Run(() => RunInstancePipeServerAsync(token));
    }

    /// <summary>One connection at a time: read the message, hand it to the UI thread, listen again.</summary>
    private async Task RunInstancePipeServerAsync(CancellationToken token)
    {
        var pipeName = InstancePipeName;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Both ways: the Scheduler's Follow-Me client opens the pipe for reading and writing.
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                var message = await DiscussInstanceIpc.ReadMessageAsync(server, token).ConfigureAwait(false);
                var command = DiscussInstanceIpc.ParseMessage(message);
                if (command.Kind != DiscussPipeCommandKind.Unknown)
                    await Dispatcher.InvokeAsync(() => HandlePipeCommand(command));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("ipc", "instance_pipe_server", ex);
                await Task.Delay(500, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private void HandlePipeCommand(DiscussPipeCommand command)
    {
        var window = _mainWindow;
        if (window == null || _isExiting)
            return;
        switch (command.Kind)
        {
            case DiscussPipeCommandKind.Login:
                _ = window.HandleExternalAuthChangedAsync(true);
                break;
            case DiscussPipeCommandKind.Logout:
                _ = window.HandleExternalAuthChangedAsync(false);
                break;
            case DiscussPipeCommandKind.Activate:
                RestoreMainWindow();
                break;
            case DiscussPipeCommandKind.PerfTrace:
                DiscussPerfTracer.EnableViaIpc();
                break;
            case DiscussPipeCommandKind.OpenTask when command.Target != null:
                _ = window.HandleExternalTaskTargetAsync(command.Target, bringToFront: command.Target.ShouldActivate);
                break;
        }
    }

    #endregion
}
